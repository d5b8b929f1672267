<?xml version="1.0" encoding="utf-8"?>
<!-- Shows any XML document as an HTML page: each element as a nested list item with its
     attributes and text. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>
  <xsl:template match="/">
    <html>
      <body style="font-family: Tahoma, sans-serif; font-size: 10pt">
        <ul><xsl:apply-templates select="*"/></ul>
      </body>
    </html>
  </xsl:template>
  <xsl:template match="*">
    <li>
      <b><xsl:value-of select="name()"/></b>
      <xsl:for-each select="@*">
        <xsl:text> </xsl:text><i><xsl:value-of select="name()"/></i>="<xsl:value-of select="."/>"
      </xsl:for-each>
      <xsl:if test="normalize-space(text())">: <xsl:value-of select="normalize-space(text())"/></xsl:if>
      <xsl:if test="*"><ul><xsl:apply-templates select="*"/></ul></xsl:if>
    </li>
  </xsl:template>
</xsl:stylesheet>
