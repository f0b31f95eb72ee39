/*
 * A base business object for system logging, for other projects to inherit. createBO stores the
 * context and DB, and every logging method here is an empty virtual hook. The shorter
 * tblog_operation overload passes its arguments on to the full overload, so a subclass can put its
 * logging in one place.
 */
using com.entree.kernel;
using System;

namespace com.entree.utility {
	// 單純給其他專案繼承的BO，並同時含有寫執行全紀錄的規則

	#region entreeSysLogBO

	public class entreeSysLogBO {
		public common ocm;
		public DB db;

		/// <summary>
		/// The finalizer only drops the two references; it does not close the DB.
		/// </summary>
		~entreeSysLogBO() {
			this.db = null;
			this.ocm = null;
		}


		#region createBO

		public virtual void createBO( common ocm, DB db ) {
			this.ocm = ocm;
			this.db = db;
		}

		#endregion

		#region tblog_login
		
		/// <summary>
		/// This base version always returns null; a value comes only from an override.
		/// </summary>
		public virtual string tblog_login(DateTime dt, string userid, string clientip, string clientname, string serverip) {
			return null;
		}

		#endregion

		#region tblog_logout

		public virtual void tblog_logout( string loguid, DateTime dt ) {
		}

		#endregion

		#region tblog_operation - init

		public virtual void tblog_operation(DateTime startdt, string userid, string clientip, string clientname, string serverip,
			DateTime enddt, Exception ex, string appname, string appid, string enid, string action, string prjid, string prjappcp) {
			// All six prv arguments are null here, so an override of the full overload also
			// handles calls made through this one.
			this.tblog_operation(startdt, userid, clientip, clientname, serverip, enddt, ex, appname, appid, enid, action, prjid, prjappcp, null, null, null, null, null, null);
		}

		#endregion

		#region tblog_operation

		public virtual void tblog_operation(DateTime startdt, string userid, string clientip, string clientname, string serverip,
			DateTime enddt, Exception ex, string appname, string appid, string enid, string action, string prjid, string prjappcp,
			string prvappname, string prvappid, string prvenid, string prvaction, string prvprjid, string prvprjappcp ) {
		}

		#endregion
	}

	#endregion
}
