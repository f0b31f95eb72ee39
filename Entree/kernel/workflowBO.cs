/*
 * Keeps a common context with its DB; createBO must run first to set db, and dbWF stays null until
 * setdbWF assigns it.
 */
using com.entree.utility;
using System.Web;

namespace com.entree.kernel {
    public class workflowBO {
        public common ocm;
        public DB db;
        public DB dbWF = null;

        public workflowBO() {
        }

        /// <summary>
        /// Only clears references; no DB is closed here.
        /// </summary>
        ~workflowBO() {
            ocm = null;
            db = null;
            dbWF = null;
        }

        public void createBO(common ocm) {
            this.ocm = ocm;
            db = ocm.io.db;
        }



        /// <summary>
        /// 2021-08-05 非正規的WF_DB
        /// </summary>
        public void setdbWF(DB dbin) {
            dbWF = dbin;
        }
    }
}
