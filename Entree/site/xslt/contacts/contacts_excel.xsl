<?xml version="1.0" encoding="UTF-8"?>
<!-- the contacts for Excel (contacts_export, xsl="excel"): the view's rows as a table that a spreadsheet opens -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html" encoding="UTF-8"/>
<xsl:template match="/">
<html><head><meta http-equiv="Content-Type" content="text/html; charset=UTF-8"/></head><body>
<table>
<tr><xsl:for-each select="//View/Header/Col"><th><xsl:value-of select="@cp"/></th></xsl:for-each></tr>
<xsl:for-each select="//View/Data/Row"><tr><xsl:for-each select="Col"><td><xsl:value-of select="@value"/></td></xsl:for-each></tr></xsl:for-each>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>
