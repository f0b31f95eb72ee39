// entree's page posts itself back: each function sets the engine's arguments (_enid, _Action, _KEY.<alias>, ...) and submits
function form() { return document.forms.entree; }
function setv(n, v) {
	var e = form().elements[n];
	if (!e) { e = document.createElement("input"); e.type = "hidden"; e.name = n; form().appendChild(e); }
	e.value = v;
}
function clearKeys() {
	var f = form();
	for (var i = 0; i < f.elements.length; i++) if (f.elements[i].name.indexOf("_KEY.") == 0) f.elements[i].value = "";
}
function go(enid, action) {
	if (enid) setv("_enid", enid);
	setv("_Action", action || "_OPEN");
	form().submit();
}
// a button: its action, the page it opens, the statement of _EXECUTE, refresh: rebuild the page from what is posted.
// After a save the engine shows the page _default_enid of the window _default_window: the record saved.
function btnSubmit(action, enid, statement, refresh) {
	if (action == "_NEW") clearKeys();
	if (action == "_SAVE") {
		setv("_default_enid", form().elements._enid.value);
		setv("_default_Action", "_OPEN");
		setv("_default_window", form().elements._window.value);
	}
	if (statement) setv("_statement", statement);
	if (refresh) setv("REFRESHACTION", "true");
	go(enid, action);
}
function docSubmit(enid, alias, key, action, param, appid) {
	setv("_KEY." + alias, key);
	if (appid) setv("_AppID", appid);
	go(enid, action);
}
function menuSubmit(enid, action, menuid) {
	clearKeys();
	setv("_menu_LS", menuid);
	go(enid, action);
}
function appSubmit(appid, action) {
	clearKeys();
	setv("_AppID", appid);
	setv("_enid", "");
	go("", action);
}
function portalSubmit(gid) {
	clearKeys();
	setv("_GID", gid);
	setv("_AppID", "");
	setv("_enid", "");
	go("", "_OPEN");
}
// another language: the page shown again from its cache, translated
function langSubmit(lang) {
	setv("_language", lang);
	go("", "_RELOADCACHE");
}
function sortSubmit(view, col) {
	var e = form().elements[view + "Order"];
	setv(view + "Order", form().elements[view + "ColumnSort"] && form().elements[view + "ColumnSort"].value == col && e && e.value == "asc" ? "desc" : "asc");
	setv(view + "ColumnSort", col);
	go("", "_OPEN");
}
function pageSubmit(view, page) {
	if (page == "prev" || page == "next") setv(view + "NextPage", page);
	else { setv(view + "PageNumber", page); setv(view + "NextPage", ""); }
	go("", "_OPEN");
}
function treeSubmit(view, id) {
	var e = form().elements["tg_" + view + "_" + id];
	setv("tg_" + view + "_" + id, e && e.value == "1" ? "" : "1");
	go("", "_OPEN");
}
function calSubmit(view, tp, year, month, day) {
	setv("_" + view + "_cal_tp", tp);
	setv(view + "_cal_year", year);
	setv(view + "_cal_month", month);
	setv("_" + view + "_cal_day", day);
	go("", "_OPEN");
}
// a popup: a window of its own (_window) that shows no menu (_PopUP); it closes itself after its action (closeme)
function popupSubmit(enid, action) {
	var w = "pop" + enid, f = document.createElement("form"), a = { _enid: enid, _Action: action, _PopUP: "1", _window: w,
		_AppID: form().elements._AppID.value, _GID: form().elements._GID.value };
	f.method = "post"; f.action = "entree.aspx"; f.target = w;
	for (var n in a) { var e = document.createElement("input"); e.type = "hidden"; e.name = n; e.value = a[n]; f.appendChild(e); }
	document.body.appendChild(f);
	window.open("", w, "width=640,height=480");
	f.submit();
}
function closeme(call) {
	if (call && window.opener && window.opener[call]) window.opener[call]();
	window.close();
}
// the opener of a closed popup shows its page again with what it holds (_REFRESH keeps what is posted, though the popup
// was another page of the session)
function reloadPage() {
	setv("REFRESHACTION", "true");
	go("", "_REFRESH");
}
// an AJAX page: the page as XML (xml.aspx), made HTML here with this stylesheet
function ajaxPage(enid) {
	var d = new FormData(form());
	d.set("_enid", enid); d.set("_Action", "_OPEN"); d.set("_window", "ajax");
	Promise.all([fetch("xml.aspx", { method: "POST", body: d }), fetch("xslt/entree.xsl")])
		.then(function (r) { return Promise.all([r[0].text(), r[1].text()]); })
		.then(function (t) {
			var p = new DOMParser(), x = new XSLTProcessor();
			x.importStylesheet(p.parseFromString(t[1], "text/xml"));
			var h = x.transformToDocument(p.parseFromString(t[0], "text/xml"));
			document.getElementById("ajax").innerHTML = h.querySelector(".form").innerHTML;
		});
}
// a button of the workflow (workflow.cs genAction): the action of the user's step, with the comment typed on the page
function workflowSubmit(action) {
	setv("_wkaction", action);
	form().submit();
}
