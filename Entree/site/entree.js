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
function btnSubmit(action, enid) {
	if (action == "_NEW") clearKeys();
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
// a button of the workflow (workflow.cs genAction): the action of the user's step, with the comment typed on the page
function workflowSubmit(action) {
	setv("_wkaction", action);
	form().submit();
}
