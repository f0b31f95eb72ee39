<?xml version="1.0" encoding="UTF-8"?>
<!-- The page of entree (setting entreeXSL): the engine's <Content> as plain HTML; the layout with its menu, the form
     with its fields and buttons, frames, the views with their rows and pages, trees and calendars, the messages.
     entree.js posts the form back. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html" encoding="UTF-8"/>
<xsl:variable name="cp" select="/Content/xsltcp"/>

<xsl:template match="/">
<html>
<head>
<title><xsl:value-of select="/Content/Form/@title"/></title>
<link rel="stylesheet" href="entree.css"/>
<xsl:if test="/Content/@css != ''"><link rel="stylesheet" href="{/Content/@css}"/></xsl:if>
<script src="entree.js"></script>
</head>
<body>
<xsl:if test="/Content/Form/@onload != ''"><xsl:attribute name="onload"><xsl:value-of select="/Content/Form/@onload"/></xsl:attribute></xsl:if>
<form name="entree" method="post" action="entree.aspx" enctype="multipart/form-data">
<xsl:for-each select="/Content/Form/Hidden/*[name() != '_wklogID'] | /Content/Form//View/Hidden/*">
<input type="hidden" name="{name()}" value="{.}"/>
</xsl:for-each>
<!-- a popup closes itself after an action that went well, and has its opener show the page again -->
<xsl:if test="/Content/Form/@popup = '1'"><input type="hidden" name="$CLOSEIF" value="OK"/><input type="hidden" name="$CLOSEANDCALL" value="reloadPage"/></xsl:if>
<xsl:choose>
<xsl:when test="/Content/Layout"><xsl:apply-templates select="/Content/Layout/Element"/></xsl:when>
<xsl:otherwise><xsl:apply-templates select="/Content/Form"/></xsl:otherwise>
</xsl:choose>
</form>
<xsl:for-each select="/Content/Form/Script"><script><xsl:value-of select="." disable-output-escaping="yes"/></script></xsl:for-each>
</body>
</html>
</xsl:template>

<!-- the layout -->
<xsl:template match="Element"/>
<xsl:template match="Element[@tp='p_welcome']">
<div class="welcome"><xsl:value-of select="$cp/Item[@id='welcome']/@cp"/>&#160;<xsl:value-of select="WelcomeMessage/@user"/>
&#160;<a href="javascript:langSubmit('')">English</a>&#160;<a href="javascript:langSubmit('es')">Español</a></div>
</xsl:template>
<xsl:template match="Element[@tp='p_plist']">
<ul class="portals">
<xsl:for-each select="PortalList/Portal">
<li><xsl:if test="@isSelected"><xsl:attribute name="class">selected</xsl:attribute></xsl:if><a href="javascript:portalSubmit('{@id}')"><xsl:value-of select="@cp"/></a></li>
</xsl:for-each>
</ul>
</xsl:template>
<xsl:template match="Element[@tp='p_wklist']">
<ul class="groups"><xsl:apply-templates select="WorkgroupList/Workgroup"/></ul>
</xsl:template>
<xsl:template match="Workgroup">
<li><xsl:if test="@isSelected"><xsl:attribute name="class">selected</xsl:attribute></xsl:if><a href="javascript:portalSubmit('{@id}')"><xsl:value-of select="@cp"/></a>
<xsl:if test="Workgroup"><ul><xsl:apply-templates select="Workgroup"/></ul></xsl:if></li>
</xsl:template>
<xsl:template match="Element[@tp='p_applist']">
<ul class="apps">
<xsl:for-each select="ApplicationList/Application">
<li><xsl:if test="@isSelected"><xsl:attribute name="class">selected</xsl:attribute></xsl:if><a href="{@link}"><xsl:value-of select="@cp"/></a></li>
</xsl:for-each>
</ul>
</xsl:template>
<xsl:template match="Element[@tp='p_appmenu']">
<div class="menu"><xsl:apply-templates select="ApplicationMenu/Menu[@id='appmenu']"/></div>
</xsl:template>
<xsl:template match="Menu">
<ul>
<xsl:for-each select="Level[not(@show='false')]">
<li><xsl:if test="@selected"><xsl:attribute name="class">selected</xsl:attribute></xsl:if>
<xsl:choose>
<xsl:when test="@href != ''"><a href="{@href}"><xsl:value-of select="@cp"/></a></xsl:when>
<xsl:when test="@pageid != ''"><a href="javascript:menuSubmit('{@pageid}','{@action}','{@id}')"><xsl:value-of select="@cp"/></a></xsl:when>
<xsl:otherwise><xsl:value-of select="@cp"/></xsl:otherwise>
</xsl:choose>
<xsl:apply-templates select="../../Menu[@id=current()/@link]"/>
</li>
</xsl:for-each>
</ul>
</xsl:template>
<xsl:template match="Element[@tp='p_form']"><xsl:apply-templates select="/Content/Form"/></xsl:template>

<!-- the form -->
<xsl:template match="Form">
<div class="form">
<h1><xsl:value-of select="@title"/></h1>
<xsl:for-each select=".//ErrorMessage/Message"><p class="msg {@type}"><xsl:value-of select="."/></p></xsl:for-each>
<xsl:apply-templates select="*"/>
</div>
</xsl:template>
<xsl:template match="*"><xsl:apply-templates select="*"/></xsl:template>
<xsl:template match="Database|Hidden|ErrorMessage|SubList|Ref|Script|SqlStatement"/>
<xsl:template match="*[@hi='true']" priority="2"/>
<xsl:template match="Section|Page">
<fieldset><legend><xsl:value-of select="@cp"/></legend><xsl:apply-templates select="*"/></fieldset>
</xsl:template>
<xsl:template match="Field[starts-with(@id,'_')]"><input type="hidden" name="{@id}" value="{@value}"/></xsl:template>
<xsl:template match="Field[@tp='AjaxPage']"><div id="ajax"></div><script>ajaxPage('<xsl:value-of select="@value"/>')</script></xsl:template>
<xsl:template match="Field">
<div class="field"><label><xsl:value-of select="@cp"/></label>
<xsl:choose>
<xsl:when test="@tp='HTML' and (@rd='true' or @disable='true')"><div class="richtext"><xsl:value-of select="@richtext" disable-output-escaping="yes"/></div></xsl:when>
<xsl:when test="@rd='true' or @disable='true'">
<span class="value"><xsl:choose><xsl:when test="@cpvalue != ''"><xsl:value-of select="@cpvalue"/></xsl:when><xsl:otherwise><xsl:value-of select="@value"/></xsl:otherwise></xsl:choose></span>
</xsl:when>
<xsl:when test="@tp='SelectBox'">
<select name="{@id}"><option value=""/>
<xsl:for-each select="SubList/Row"><option value="{@value}"><xsl:if test="@selected"><xsl:attribute name="selected">selected</xsl:attribute></xsl:if><xsl:value-of select="@cp"/></option></xsl:for-each>
</select>
</xsl:when>
<xsl:when test="@tp='HTML'"><input type="hidden" name="{@id}" value="{@value}"/><textarea name="rt_{@id}"><xsl:value-of select="@richtext"/></textarea></xsl:when>
<xsl:when test="@tp='MessageBox'"><textarea name="{@id}"><xsl:value-of select="@value"/></textarea></xsl:when>
<xsl:otherwise><input type="text" name="{@id}" value="{@value}"><xsl:if test="@len != '' and not(@format)"><xsl:attribute name="maxlength"><xsl:value-of select="@len"/></xsl:attribute></xsl:if></input></xsl:otherwise>
</xsl:choose>
<xsl:if test="not(@rd='true' or @disable='true')"><input type="hidden" name="$PRE.{@id}" value="{@prevalue}"/></xsl:if>
</div>
</xsl:template>
<!-- a field's files, each a link that downloads it (a picture's link shows its thumbnail, the prefix thn_); a file to upload -->
<xsl:template match="Field[@tp='Attachment' or @tp='ImageRef']">
<div class="field"><label><xsl:value-of select="@cp"/></label>
<span class="value"><xsl:for-each select="Attach"><a href="{@urlprefix}{@id}{@urlsuffix}">
<xsl:if test="contains('|jpg|jpeg|jpe|gif|', concat('|', translate(substring-after(@id, '.'), 'JPEGIF', 'jpegif'), '|'))"><img src="{@urlprefix}thn_{@id}{@urlsuffix}" alt=""/></xsl:if>
<xsl:value-of select="@value"/></a> (<xsl:value-of select="@size"/> KB)&#160;</xsl:for-each></span>
<xsl:if test="not(@rd='true' or @disable='true')"><input type="hidden" name="{@id}" value="{@value}"/><input type="hidden" name="$PRE.{@id}" value="{@prevalue}"/></xsl:if>
</div>
</xsl:template>
<xsl:template match="Field[@tp='Upload']"><div class="field"><label><xsl:value-of select="@cp"/></label><input type="file" name="{@id}"/></div></xsl:template>
<xsl:template match="Button">
<xsl:choose>
<xsl:when test="@popup='1'"><button type="button" onclick="popupSubmit('{@enid}','{@action}')"><xsl:value-of select="@cp"/></button></xsl:when>
<xsl:otherwise><button type="button" onclick="btnSubmit('{@action}','{@enid}','{@statement}','{@refresh}')"><xsl:value-of select="@cp"/></button></xsl:otherwise>
</xsl:choose>
</xsl:template>

<!-- the record's workflow: its state, pending steps and history; the buttons of the user's step post a comment, and the
     user's pending step of this record (none when the flow has just started: the engine finds it) -->
<xsl:template match="Workflow">
<fieldset class="workflow"><legend><xsl:value-of select="(@state[. != ''] | Pending/@cp)[1]"/></legend>
<input type="hidden" name="_wklogID" value="{@wklogid}"/>
<xsl:for-each select="Pending"><p><xsl:value-of select="../@cpPendingProcess"/>: <xsl:value-of select="@cp"/>, <xsl:value-of select="@users"/>, <xsl:value-of select="@createdate"/></p></xsl:for-each>
<xsl:if test="Btn">
<div class="field"><label><xsl:value-of select="@cpEnterComment"/></label><textarea name="wkflow_Comment"></textarea></div>
<xsl:for-each select="Btn"><a href="{@href}"><xsl:value-of select="@cp"/></a>&#160;</xsl:for-each>
</xsl:if>
<xsl:if test="History">
<table class="view"><tr><th colspan="4"><xsl:value-of select="@cpHistoryComment"/></th></tr>
<xsl:for-each select="History"><tr><td><xsl:value-of select="@actiondate"/></td><td><xsl:value-of select="@processname"/></td>
<td><xsl:value-of select="@actionname"/>: <xsl:value-of select="@actionby"/><xsl:if test="@primaryusers != ''"> (<xsl:value-of select="@primaryusers"/>)</xsl:if></td>
<td><xsl:value-of select="@comment"/></td></tr></xsl:for-each>
</table>
</xsl:if>
</fieldset>
</xsl:template>

<!-- a frame: its columns, their elements, a block of rich text -->
<xsl:template match="Frame[Column]"><div class="frame"><xsl:apply-templates select="Column"/></div></xsl:template>
<xsl:template match="Column"><div class="column" style="width:{@wd}"><xsl:apply-templates select="Element"/></div></xsl:template>
<xsl:template match="Frame//Element"><div class="element"><h2><xsl:value-of select="@cp"/></h2><xsl:apply-templates select="*"/></div></xsl:template>
<xsl:template match="Block"><div class="block"><xsl:value-of select="@value" disable-output-escaping="yes"/></div></xsl:template>

<!-- a view: its search fields, its rows (a row's link opens it), its pages and page size -->
<xsl:template match="View">
<xsl:variable name="v" select="@name"/>
<xsl:if test="Field">
<div class="search">
<xsl:for-each select="Field"><label><xsl:value-of select="@cp"/>&#160;<input type="text" name="{@id}" value="{@value}"/></label><input type="hidden" name="$PRE.{@id}" value="{@value}"/></xsl:for-each>
<button type="button" onclick="go('','_OPEN')"><xsl:value-of select="$cp/Item[@id='search']/@cp"/></button>
</div>
</xsl:if>
<table class="view">
<tr><xsl:for-each select="Header/Col"><th><xsl:choose>
<xsl:when test="@sort='true'"><a href="javascript:sortSubmit('{$v}','{@id}')"><xsl:value-of select="@cp"/></a><xsl:if test="@stp != ''">&#160;<xsl:value-of select="@stp"/></xsl:if></xsl:when>
<xsl:otherwise><xsl:value-of select="@cp"/></xsl:otherwise>
</xsl:choose></th></xsl:for-each></tr>
<xsl:apply-templates select="Data/Row"><xsl:with-param name="v" select="$v"/></xsl:apply-templates>
</table>
<xsl:for-each select="Pagination">
<div class="pages">
<xsl:if test="not(@hdprvpg='true')"><a href="javascript:pageSubmit('{$v}','prev')"><xsl:value-of select="$cp/Item[@id='prev']/@cp"/></a>&#160;</xsl:if>
<xsl:for-each select="row"><xsl:choose>
<xsl:when test="@Selected='true'"><b><xsl:value-of select="@Display"/></b><input type="hidden" name="{$v}PageNumber" value="{@Value}"/></xsl:when>
<xsl:otherwise><a href="javascript:pageSubmit('{$v}','{@Value}')"><xsl:value-of select="@Display"/></a></xsl:otherwise>
</xsl:choose>&#160;</xsl:for-each>
<xsl:if test="not(@hdnxtpg='true')"><a href="javascript:pageSubmit('{$v}','next')"><xsl:value-of select="$cp/Item[@id='next']/@cp"/></a></xsl:if>
</div>
</xsl:for-each>
<xsl:if test="@cpPageSize"><div class="pagesize"><label><xsl:value-of select="$cp/Item[@id='pagesize']/@cp"/>&#160;<input type="text" name="{$v}PageSize" value="{@nrow}"/></label><input type="hidden" name="$PRE.{$v}PageSize" value="{@nrow}"/></div></xsl:if>
</xsl:template>
<xsl:template match="Row">
<xsl:param name="v"/>
<tr><xsl:for-each select="Col"><td><xsl:choose>
<xsl:when test="starts-with(@value,'#')"><input type="checkbox" name="{$v}_DEL_{../@rowid}" value="{substring(@value,2)}"/></xsl:when>
<xsl:otherwise><xsl:apply-templates select="." mode="cell"/></xsl:otherwise>
</xsl:choose></td></xsl:for-each></tr>
</xsl:template>
<xsl:template match="Col" mode="cell">
<xsl:choose>
<xsl:when test="@href != ''"><a><xsl:attribute name="href"><xsl:call-template name="unquote"><xsl:with-param name="s" select="@href"/></xsl:call-template></xsl:attribute><xsl:value-of select="@value"/></a></xsl:when>
<xsl:otherwise><xsl:value-of select="@value"/></xsl:otherwise>
</xsl:choose>
</xsl:template>

<!-- a tree: a row with rows below it opens and closes -->
<xsl:template match="View[@tp='tree']">
<ul class="tree"><xsl:apply-templates select="Data/Row" mode="tree"><xsl:with-param name="v" select="@name"/></xsl:apply-templates></ul>
</xsl:template>
<xsl:template match="Row" mode="tree">
<xsl:param name="v"/>
<li><xsl:if test="Row"><a class="toggle" href="javascript:treeSubmit('{$v}','{@id}')"><xsl:choose><xsl:when test="@expand='true'">-</xsl:when><xsl:otherwise>+</xsl:otherwise></xsl:choose></a>&#160;</xsl:if>
<xsl:for-each select="Col"><xsl:apply-templates select="." mode="cell"/>&#160;</xsl:for-each>
<xsl:if test="@expand='true'"><ul><xsl:apply-templates select="Row" mode="tree"><xsl:with-param name="v" select="$v"/></xsl:apply-templates></ul></xsl:if>
</li>
</xsl:template>

<!-- a calendar: a month, a week or a day, each day with its rows and its lunar date -->
<xsl:template match="View[@tp='calendar']">
<xsl:variable name="v" select="@name"/>
<xsl:variable name="t" select="Data/Title"/>
<xsl:variable name="first" select="Data/Week/Day[not(@tp)][1]"/>
<input type="hidden" name="{$v}_cal_year" value="{$t/@year}"/><input type="hidden" name="{$v}_cal_month" value="{$first/@idm}"/>
<div class="calnav">
<a href="javascript:calSubmit('{$v}','{$t/@prv}',{$t/@prvyear},{$t/@prvmonth},{$t/@prvday})">&lt;</a>&#160;<b><xsl:value-of select="$t/@year"/>/<xsl:value-of select="$first/@idm"/></b>&#160;<a href="javascript:calSubmit('{$v}','{$t/@nxt}',{$t/@nxtyear},{$t/@nxtmonth},{$t/@nxtday})">&gt;</a>
<xsl:for-each select="$cp/Item[@id='month' or @id='week' or @id='day']">&#160;<a href="javascript:calSubmit('{$v}','{@id}',{$t/@year},{$first/@idm},{$first/@id})"><xsl:value-of select="@cp"/></a></xsl:for-each>
</div>
<table class="calendar">
<tr><xsl:for-each select="$t/Day"><th><xsl:value-of select="@cp"/></th></xsl:for-each></tr>
<xsl:for-each select="Data/Week"><tr><xsl:for-each select="Day"><td class="{@tp}"><div class="day"><xsl:value-of select="@id"/>&#160;<small><xsl:value-of select="@cday"/></small></div>
<xsl:for-each select="Row"><div><xsl:apply-templates select="Col" mode="cell"/></div></xsl:for-each>
</td></xsl:for-each></tr></xsl:for-each>
</table>
</xsl:template>

<!-- the engine writes its javascript links with &quot; for the quotes -->
<xsl:template name="unquote">
<xsl:param name="s"/>
<xsl:choose>
<xsl:when test="contains($s,'&amp;quot;')"><xsl:value-of select="substring-before($s,'&amp;quot;')"/>"<xsl:call-template name="unquote"><xsl:with-param name="s" select="substring-after($s,'&amp;quot;')"/></xsl:call-template></xsl:when>
<xsl:otherwise><xsl:value-of select="$s"/></xsl:otherwise>
</xsl:choose>
</xsl:template>
</xsl:stylesheet>
