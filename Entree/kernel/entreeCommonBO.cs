/*
 * A base for common business objects. init_entreeCommonBO copies the caller's context and DB and
 * takes the context's XML document. Subclasses override the virtual hooks for cache, per-page and
 * per-popup updates and to-do sending, which are empty here. sendMessage hands only the email type
 * to ocm.sendMessage; any other type returns 0 without sending.
 */
using System;
using Microsoft.Win32;
using System.Web;
using System.Data.SqlClient;

namespace com.entree.kernel
{
    //
    //	Common business object for Entree
    //
    public class entreeCommonBO {
        public utility.common ocm;
        public utility.DB db;
        public utility.xmldom oXML;    // set to ocm.xml
        public void init_entreeCommonBO( utility.common ocm, utility.DB db ) {
            this.ocm = ocm;
            this.db = db;
            oXML = ocm.xml ;
        }

        public entreeCommonBO()
        {
        }

        /*	cache update, implement by anyone who needs to utilize cache
         */
        public virtual void cacheUpdate() {
        }

        public virtual void everyPageUpdate() {
        }

        public virtual void everyPopupUpdate() {
        }

        public virtual int sendMessage(string sMessageType, string sSubject, string sBody, string sFrom, string sTo, string sCc, string sBcc, string[] attachments) {
            // Equals is case-sensitive, so a type such as "Email" is not sent, and a null
            // sMessageType throws here. The argument passed between sBcc and attachments is always
            // null.
            if (sMessageType.Equals("email"))
                return ocm.sendMessage(sSubject, sBody, sFrom, sTo, sCc, sBcc, null, attachments);
            else
                return 0;// successful
        }

        public virtual void sendToDo(string sMessageType, string sSubject, string sBody, string sFrom, string sTo, string sUrl, string sBuSetId) {
        }
    }

    /*	Exception handling
    */
    public class EntreeKernelException : ApplicationException
    {
        /// <summary>
        /// The message goes to ApplicationException unchanged.
        /// </summary>
        public EntreeKernelException(string message) : base(message)
        {}
    }
}
