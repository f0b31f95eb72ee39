<?xml version="1.0" encoding="UTF-8"?>
<!-- The page of entree (setting entreeXSL): the engine's <Content> as plain HTML; the layout with its menu, the form
     with its fields and buttons, the views with their rows and pages, the messages. entree.js posts the form back. -->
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
<xsl:choose>
<xsl:when test="/Content/Layout"><xsl:apply-templates select="/Content/Layout/Element"/></xsl:when>
<xsl:otherwise><xsl:apply-templates select="/Content/Form"/></xsl:otherwise>
</xsl:choose>
</form>
</body>
</html>
</xsl:template>

<!-- the layout -->
<xsl:template match="Element"/>
<xsl:template match="Element[@tp='p_welcome']">
<div class="welcome"><xsl:value-of select="$cp/Item[@id='welcome']/@cp"/>&#160;<xsl:value-of select="WelcomeMessage/@user"/></div>
</xsl:template>
<xsl:template match="Element[@tp='p_plist']">
<ul class="portals">
<xsl:for-each select="PortalList/Portal">
<li><xsl:if test="@isSelected"><xsl:attribute name="class">selected</xsl:attribute></xsl:if><a href="javascript:portalSubmit('{@id}')"><xsl:value-of select="@cp"/></a></li>
</xsl:for-each>
</ul>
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
<xsl:template match="Database|Hidden|ErrorMessage|SubList|Ref|Script"/>
<xsl:template match="*[@hi='true']" priority="2"/>
<xsl:template match="Section">
<fieldset><legend><xsl:value-of select="@cp"/></legend><xsl:apply-templates select="*"/></fieldset>
</xsl:template>
<xsl:template match="Field">
<div class="field"><label><xsl:value-of select="@cp"/></label>
<xsl:choose>
<xsl:when test="@rd='true' or @disable='true'">
<span class="value"><xsl:choose><xsl:when test="@cpvalue != ''"><xsl:value-of select="@cpvalue"/></xsl:when><xsl:otherwise><xsl:value-of select="@value"/></xsl:otherwise></xsl:choose></span>
</xsl:when>
<xsl:when test="@tp='SelectBox'">
<select name="{@id}"><option value=""/>
<xsl:for-each select="SubList/Row"><option value="{@value}"><xsl:if test="@selected"><xsl:attribute name="selected">selected</xsl:attribute></xsl:if><xsl:value-of select="@cp"/></option></xsl:for-each>
</select>
</xsl:when>
<xsl:when test="@tp='MessageBox' or @tp='HTML'"><textarea name="{@id}"><xsl:value-of select="@value"/></textarea></xsl:when>
<xsl:otherwise><input type="text" name="{@id}" value="{@value}"><xsl:if test="@len != ''"><xsl:attribute name="maxlength"><xsl:value-of select="@len"/></xsl:attribute></xsl:if></input></xsl:otherwise>
</xsl:choose>
<xsl:if test="not(@rd='true' or @disable='true')"><input type="hidden" name="$PRE.{@id}" value="{@prevalue}"/></xsl:if>
</div>
</xsl:template>
<xsl:template match="Button">
<button type="button" onclick="btnSubmit('{@action}','{@enid}')"><xsl:value-of select="@cp"/></button>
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

<!-- a view: its rows, a row's link opens it, its pages -->
<xsl:template match="View">
<xsl:variable name="v" select="@name"/>
<table class="view">
<tr><xsl:for-each select="Header/Col"><th><xsl:choose>
<xsl:when test="@sort='true'"><a href="javascript:sortSubmit('{$v}','{@id}')"><xsl:value-of select="@cp"/></a><xsl:if test="@stp != ''">&#160;<xsl:value-of select="@stp"/></xsl:if></xsl:when>
<xsl:otherwise><xsl:value-of select="@cp"/></xsl:otherwise>
</xsl:choose></th></xsl:for-each></tr>
<xsl:for-each select="Data/Row">
<tr><xsl:for-each select="Col"><td><xsl:choose>
<xsl:when test="starts-with(@value,'#')"><input type="checkbox" name="{$v}_DEL_{../@rowid}" value="{substring(@value,2)}"/></xsl:when>
<xsl:when test="@href != ''"><a><xsl:attribute name="href"><xsl:call-template name="unquote"><xsl:with-param name="s" select="@href"/></xsl:call-template></xsl:attribute><xsl:value-of select="@value"/></a></xsl:when>
<xsl:otherwise><xsl:value-of select="@value"/></xsl:otherwise>
</xsl:choose></td></xsl:for-each></tr>
</xsl:for-each>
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
