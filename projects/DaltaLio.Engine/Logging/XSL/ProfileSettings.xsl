<?xml version="1.0" encoding="utf-8"?>
<!-- ProfileSettings.xsl: the profile's settings as HTML (ExecutionResults, XSLReports.BuildReport)
     over the XML that ProfilePersistance writes: Profile/DocHeader, Profile/Mappings/Definition. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/">
    <html>
      <head><title>Profile <xsl:value-of select="Profile/DocHeader/Name"/></title></head>
      <body>
        <xsl:apply-templates select="Profile"/>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="Profile">
    <h2>Profile <xsl:value-of select="DocHeader/Name"/></h2>
    <xsl:apply-templates select="DocHeader"/>
    <xsl:apply-templates select="Mappings/Definition"/>
  </xsl:template>

  <xsl:template match="DocHeader">
    <p><xsl:value-of select="Description"/></p>
    <table border="1" cellspacing="0" cellpadding="3">
      <xsl:for-each select="Properties/*">
        <tr><th align="left"><xsl:value-of select="name()"/></th><td><xsl:value-of select="."/></td></tr>
      </xsl:for-each>
    </table>
  </xsl:template>

  <xsl:template match="Definition">
    <h3>Source: <xsl:value-of select="SourceDataAccessInfo/ProviderDisplayName"/></h3>
    <xsl:apply-templates select="SourceDataAccessInfo/ConnectionInformation"/>
    <h3>Target: <xsl:value-of select="TargetDataAccessInfo/ProviderDisplayName"/></h3>
    <xsl:apply-templates select="TargetDataAccessInfo/ConnectionInformation"/>
    <xsl:apply-templates select="TableMappings/TableMapping"/>
  </xsl:template>

  <xsl:template match="ConnectionInformation">
    <table border="1" cellspacing="0" cellpadding="3">
      <xsl:for-each select="Property">
        <tr><th align="left"><xsl:value-of select="Name"/></th><td><xsl:value-of select="Value"/></td></tr>
      </xsl:for-each>
    </table>
  </xsl:template>

  <xsl:template match="TableMapping">
    <h3>Table <xsl:value-of select="TargetTableName"/> from <xsl:value-of select="SourceTableName"/></h3>
    <table border="1" cellspacing="0" cellpadding="3">
      <tr><th align="left">Match found</th><td><xsl:value-of select="MatchFoundAction"/></td></tr>
      <tr><th align="left">Match not found</th><td><xsl:value-of select="MatchNotFoundAction"/></td></tr>
      <tr><th align="left">Update fields</th><td><xsl:value-of select="UpdateFieldRule"/></td></tr>
      <tr><th align="left">Target duplicates</th><td><xsl:value-of select="TargetDuplicateAction"/></td></tr>
      <tr><th align="left">Bad conversion</th><td><xsl:value-of select="BadConversionAction"/></td></tr>
      <tr><th align="left">Matching fields</th>
        <td><xsl:for-each select="KeyFields/KeyField"><xsl:value-of select="@Display"/><xsl:if test="position() != last()">, </xsl:if></xsl:for-each></td></tr>
    </table>
    <br/>
    <table border="1" cellspacing="0" cellpadding="3">
      <tr><th>Target field</th><th>Source</th><th>Value</th><th>Transformation</th></tr>
      <xsl:for-each select="FieldRules/FieldRule">
        <tr>
          <td><xsl:value-of select="TargetFieldCaption"/></td>
          <td><xsl:value-of select="MergeSource_Report"/></td>
          <td><xsl:value-of select="SourceCaption"/></td>
          <td><xsl:value-of select="Transformation_Report"/></td>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
