/*
 * Serves an XML file through the DB interface: Execute selects nodes by a path and records
 * attribute names, next steps a cursor through those nodes, and rs reads attributes of the current
 * one.
 */
using System;
using System.Xml;
using System.Data.SqlClient;
using System.Collections;

namespace com.entree.utility {
    public class xmlDB : DB {


        xmldom xmlsource = new xmldom();
        ArrayList fields = new ArrayList();
        XmlNodeList nlist;
        int n;



        public override void createDB(string xmlfile) {
            xmlsource.loadFile(xmlfile + ".xml");
            //根據檔名輸入其對應之資料庫
        }




        public override string rs(string name) {
            return xmlsource.getAttr(name, nlist[n]);
        }
        public override string rs(int no) {
            // Column numbers are 1-based, so rs(1) reads the first field listed in the query.
            return xmlsource.getAttr(fields[no - 1].ToString(), nlist[n]);
        }

        /// <summary>
        /// 查詢語法：欄位1,欄位2|節點路徑
        /// </summary>
        /// <param name="sSql">查詢語法</param>
        public override void Execute(string sSql) {
            string[] s1 = sSql.Split('|');
            char[] delimiterChar = { ',' };


            string[] variables;
            variables = s1[0].Split(delimiterChar);
            fields.Clear();
            foreach (string k in variables) {
                // Drops any prefix up to the first dot, so 't.name' becomes 'name'; a name without
                // a dot stays whole.
                fields.Add(k.Substring(k.IndexOf('.') + 1));
            }
            nlist = xmlsource.selectNodes(s1[1]);
            nrows = nlist.Count;

            // The cursor sits before the first node until next is called.
            n = -1;
        }

        public override bool next() {
            return ((n = n + 1) < nrows) ? true : false;
        }

        public override void close() {
            fields.Clear();
        }

    }

}
