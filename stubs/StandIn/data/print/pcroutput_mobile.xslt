<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in data for the mobile server: a plain print XSL for the chart XML (/PCR), served as a TB_XSL row. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes"/>
  <xsl:template match="/PCR">
    <html>
      <head><title>Patient Care Report <xsl:value-of select="PR_MAIN/PRID"/></title></head>
      <body>
        <h1>Patient Care Report</h1>
        <p>Chart <xsl:value-of select="PR_MAIN/PRID"/>, dispatched <xsl:value-of select="PR_MAIN/DT_DISP"/></p>
        <p>Patient: <xsl:value-of select="PT_MAIN/LAST_NAME"/>, <xsl:value-of select="PT_MAIN/FIRST_NAME"/> (DOB <xsl:value-of select="PT_MAIN/DOB"/>)</p>
        <xsl:for-each select="*[not(self::CONFIG) and not(name() = name(preceding-sibling::*[1]))]">
          <xsl:variable name="table" select="name()"/>
          <h2><xsl:value-of select="$table"/></h2>
          <table border="1">
            <tr><xsl:for-each select="*"><th><xsl:value-of select="name()"/></th></xsl:for-each></tr>
            <xsl:for-each select="../*[name() = $table]">
              <tr>
                <xsl:for-each select="*">
                  <td>
                    <xsl:choose>
                      <xsl:when test="contains(name(), 'IMAGEPATH')"><img src="{.}"/></xsl:when>
                      <xsl:otherwise><xsl:value-of select="."/></xsl:otherwise>
                    </xsl:choose>
                  </td>
                </xsl:for-each>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
