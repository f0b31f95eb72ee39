/*
 * A base business object that ties a page's shared utility.common context to one DB and to the
 * context's XML document. Its form methods call oXML.initTemplate first, then run a fixed series
 * of ocm.io steps. The constructor that takes ocm and createBO set up the same state. Each reuses
 * ocm.io.db when it is set; otherwise it creates a DB and stores it back, so later objects built
 * on the same context share it. The parameterless constructor leaves all three fields null, so
 * createBO must run before any form method. The empty virtual hooks at the end are for subclasses.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Xml;

namespace com.entree.kernel
{
    //
    //	Common business object interface for Entree Kernel
    //
    public class entreeBO {

        public utility.common ocm ;
        public utility.DB db ;
        public utility.xmldom oXML ;

        public entreeBO( utility.common ocm ) {
            this.ocm = ocm;
            // Storing the new DB on ocm.io makes it the shared instance, so a second entreeBO
            // built on the same ocm takes the else branch and reuses it.
            if (ocm.io.db == null) {
                db = new utility.DB(ocm) ;
                ocm.io.db = db;
            } else db = ocm.io.db;
            oXML = ocm.xml ;
        }

        public entreeBO(){}

        ~entreeBO()
        {
            ocm = null;
        }


        public virtual void createBO( utility.common ocm ) {
            this.ocm = ocm;
            if (ocm.io.db == null) {
                db = new utility.DB(ocm) ;
                ocm.io.db = db;
            } else db = ocm.io.db;
            oXML = ocm.xml ;
        }

        public virtual utility.xmldom getXML()
        {
            return oXML;
        }

        public virtual void setXML( utility.xmldom xml )
        {
            this.oXML = xml;
        }
        public virtual void newForm( bool isReadOnly ) {
            oXML.initTemplate(ocm, isReadOnly);

            ocm.io.fieldReference(true);
            ocm.io.setFieldHide() ;
        }

        public virtual void displayForm( bool isReadOnly )
        {
            // Frame processing runs before initTemplate and gets oXML.node together with this
            // object.
            if ( oXML.selectNode("/Content/Form/Frame") != null )
                ocm.io.processFrame(oXML.node,this);

            oXML.initTemplate(ocm, isReadOnly, true);
            ocm.io.readForm(isReadOnly);

            ocm.io.processSublist(isReadOnly);
            ocm.io.setFieldHide() ;
        }

        public virtual void saveForm()
        {
            //used "true" in the "initTemplate" so that it will do the    
            //XSLT even when there is "wkaction"=_Delete so that  the      
            //form on some browser can show the correct content by reloadin.
            oXML.initTemplate(ocm, true);

            // A non-empty _wkaction closes any open recordset before rebuildForm. SaveUpdateForm
            // runs afterwards whether or not that branch was taken.
            if ( !ocm.argv("_wkaction").Equals("") ) { // sublist action need rebuild form so that update can return back to caller
                if ( ocm.io.db != null ) ocm.io.db.rsClose();
                ocm.io.rebuildForm();
            }

            ocm.io.SaveUpdateForm();
        }

        public virtual void executeForm()
        {
            ocm.io.executeForm();
            // ToUpper makes the match ignore case, so _execute or _Execute are also rewritten to
            // _OPEN before the read-only display.
            if ( ocm.argv("_Action").ToUpper().Equals("_EXECUTE") )
                ocm.setargv("_Action","_OPEN");
            displayForm(true);
        }

        public virtual void refreshForm( bool isRead )
        {
            if ( oXML.selectNode("/Content/Form/Frame") != null )
                ocm.io.processFrame(oXML.node,this);

            // Unlike displayForm, this path calls rebuildForm and uses refreshForm where
            // displayForm calls readForm.
            oXML.initTemplate(ocm, isRead, true);
            ocm.io.rebuildForm();
            ocm.io.refreshForm(isRead);
            ocm.io.processSublist(isRead);
            ocm.io.setFieldHide() ;
        }

        /// <summary>
        /// Only this object's db changes; ocm.io.db keeps its previous value.
        /// </summary>
        public virtual void setDB( utility.DB newdb ) {
            this.db = newdb;
        }

        public virtual void reloadXMLCover( string docID, utility.xmldom xdoc )
        {
        }

        public virtual void reloadXMLPage( string docID, utility.xmldom xdoc )
        {
        }

        public virtual void deleteForm()
        {}

        // Implement by child class
        public virtual void dispatcher()
        {}

        public virtual void infoPreDispatch( XmlNode nd, string clipid )
        {}

        public virtual void infoPostDispatch( XmlNode nd, string clipid )
        {}

        public virtual void cacheUpdate()
        {}

        public virtual void everyPageUpdate()
        {}
    }
}
