<?xml version="1.0" encoding="utf-8"?>
<!-- ImportReport.xsl: the HTML run report (ExecutionReport.GenerateReport) over the run log with its
     XML details embedded (XmlWriter.EmbedXMLDetails): xmlLog/LogEntry, whose Details hold the
     Profile, BeginTableProcessing, RowProcessing and EndTableProcessing elements of the engine. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/">
    <html>
      <head><title>Import Report</title></head>
      <body>
        <h2>Import Report</h2>
        <xsl:for-each select="xmlLog/LogEntry/Details/Profile[1]">
          <p>Profile <b><xsl:value-of select="DocHeader/Name"/></b>:
            <xsl:value-of select="Mappings/Definition/SourceDataAccessInfo/ProviderDisplayName"/> to
            <xsl:value-of select="Mappings/Definition/TargetDataAccessInfo/ProviderDisplayName"/></p>
        </xsl:for-each>
        <xsl:apply-templates select="xmlLog/LogEntry/Details/BeginTableProcessing | xmlLog/LogEntry/Details/EndTableProcessing"/>
        <h3>Log</h3>
        <table border="1" cellspacing="0" cellpadding="3">
          <tr><th>Time</th><th>Level</th><th>Message</th><th>Details</th></tr>
          <xsl:apply-templates select="xmlLog/LogEntry"/>
        </table>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="BeginTableProcessing">
    <h3>Table <xsl:value-of select="Table/@table"/> from <xsl:value-of select="Table/@sourceTable"/> (<xsl:value-of select="@runType"/>)</h3>
    <p>Source rows: <xsl:value-of select="Numbers/@srcRows"/>; target rows before: <xsl:value-of select="Numbers/@tgtRows"/>
      <xsl:if test="Numbers/@rowsToProcess">; rows to process: <xsl:value-of select="Numbers/@rowsToProcess"/></xsl:if>
      <xsl:if test="Numbers/@rowToStart">; starting at row: <xsl:value-of select="Numbers/@rowToStart"/></xsl:if></p>
  </xsl:template>

  <xsl:template match="EndTableProcessing">
    <table border="1" cellspacing="0" cellpadding="3">
      <tr><th align="left">Rows processed</th><td><xsl:value-of select="Numbers/@rowsProcessed"/></td></tr>
      <tr><th align="left">Target rows after</th><td><xsl:value-of select="Numbers/@tgtRows"/></td></tr>
      <tr><th align="left">Without errors</th><td><xsl:value-of select="Numbers/ByStatus/@noErrors"/></td></tr>
      <tr><th align="left">With warnings</th><td><xsl:value-of select="Numbers/ByStatus/@withWarnings"/></td></tr>
      <tr><th align="left">With errors</th><td><xsl:value-of select="Numbers/ByStatus/@withErrors"/></td></tr>
      <tr><th align="left">Added</th><td><xsl:value-of select="Numbers/ByAction/@added"/></td></tr>
      <tr><th align="left">Updated</th><td><xsl:value-of select="Numbers/ByAction/@updated"/></td></tr>
      <tr><th align="left">Deleted</th><td><xsl:value-of select="Numbers/ByAction/@deleted"/></td></tr>
      <tr><th align="left">Skipped</th><td><xsl:value-of select="Numbers/ByAction/@skipped"/></td></tr>
      <tr><th align="left">Deduped from source</th><td><xsl:value-of select="Numbers/ByAction/@dedupedFromSource"/></td></tr>
    </table>
    <xsl:if test="Failure"><p>Failure: <xsl:value-of select="Failure"/></p></xsl:if>
  </xsl:template>

  <xsl:template match="LogEntry">
    <tr>
      <td><xsl:value-of select="RequestDate"/><xsl:text> </xsl:text><xsl:value-of select="RequestTime"/></td>
      <td><xsl:value-of select="Level"/></td>
      <td><xsl:value-of select="Subject"/></td>
      <td><xsl:apply-templates select="Details"/></td>
    </tr>
  </xsl:template>

  <xsl:template match="Details">
    <xsl:choose>
      <xsl:when test="Profile">Profile <xsl:value-of select="Profile/DocHeader/Name"/></xsl:when>
      <xsl:when test="BeginTableProcessing | EndTableProcessing"/>
      <xsl:when test="RowProcessing"><xsl:apply-templates select="RowProcessing/*"/></xsl:when>
      <xsl:otherwise><pre><xsl:value-of select="."/></pre></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="Row">
    <xsl:for-each select="Key"><xsl:value-of select="@displayName"/> = <xsl:value-of select="@value"/><br/></xsl:for-each>
  </xsl:template>

  <xsl:template match="Issues">
    <xsl:for-each select="Issue"><xsl:value-of select="@displayName"/>: <xsl:value-of select="@reason"/><xsl:text> </xsl:text><xsl:value-of select="."/><br/></xsl:for-each>
  </xsl:template>

  <xsl:template match="Diagnostics">
    <pre><xsl:for-each select="Line"><xsl:value-of select="."/><xsl:text>&#10;</xsl:text></xsl:for-each></pre>
  </xsl:template>

  <xsl:template match="Failure">
    <p>Failure: <xsl:value-of select="."/></p>
  </xsl:template>
</xsl:stylesheet>
