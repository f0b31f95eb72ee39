using System.Xml;
using com.entree.utility;

namespace com.entree.kernel
{
	/// <summary>
	/// A page's own BO: makes the class named by entree.xml (an entreeBO, found in the site's assemblies or in
	/// entreeBIN/&lt;namespace&gt;.dll, as workflow.cs loads its classes) and hands every step on to it.
	/// </summary>
	public class userBO : entreeBO
	{
		/// <summary>
		/// The class that does the page's work; every override below forwards to it.
		/// </summary>
		private entreeBO bo;

		/// <summary>
		/// The base is built with the same ocm as the inner BO.
		/// </summary>
		public userBO(common ocm, string className) : base(ocm)
		{
			bo = ocm.createObject(className) as entreeBO;
			// Thrown when createObject gives null or an object that is not an entreeBO; the
			// message carries the class name and the entreeBIN folder.
			if (bo == null) throw new EntreeKernelException("enClassNotFound | " + className + "| " + ocm.Application("entreeBIN"));
			// The inner BO is initialised here already; a later createBO call runs its createBO a
			// second time.
			bo.createBO(ocm);
		}

		public override void createBO(common ocm) { bo.createBO(ocm); }
		public override xmldom getXML() { return bo.getXML(); }
		public override void setXML(xmldom xml) { bo.setXML(xml); }
		public override void newForm(bool isReadOnly) { bo.newForm(isReadOnly); }
		public override void displayForm(bool isReadOnly) { bo.displayForm(isReadOnly); }
		public override void saveForm() { bo.saveForm(); }
		public override void executeForm() { bo.executeForm(); }
		public override void refreshForm(bool isRead) { bo.refreshForm(isRead); }
		public override void setDB(DB newdb) { bo.setDB(newdb); }
		public override void reloadXMLCover(string docID, xmldom xdoc) { bo.reloadXMLCover(docID, xdoc); }
		public override void reloadXMLPage(string docID, xmldom xdoc) { bo.reloadXMLPage(docID, xdoc); }
		public override void deleteForm() { bo.deleteForm(); }
		public override void dispatcher() { bo.dispatcher(); }
		public override void infoPreDispatch(XmlNode nd, string clipid) { bo.infoPreDispatch(nd, clipid); }
		public override void infoPostDispatch(XmlNode nd, string clipid) { bo.infoPostDispatch(nd, clipid); }
		public override void cacheUpdate() { bo.cacheUpdate(); }
		public override void everyPageUpdate() { bo.everyPageUpdate(); }
	}
}
