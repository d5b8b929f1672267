<?xml version="1.0" encoding="utf-8"?>
<!-- XmlWriter.EmbedXMLDetails: copies an XML log; the Details of an entry written as XML
     (xml="Y", not encrypted) hold that XML as escaped text, and come out as its elements. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8"/>
  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
  <xsl:template match="Details[@xml='Y' and not(@encrypted='Y')]">
    <xsl:copy>
      <xsl:apply-templates select="@*"/>
      <xsl:value-of select="." disable-output-escaping="yes"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
