<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the installed product's PMM/migration-dump-convert.xsl, which can't be had: it
     copies the description through and leaves the server element out when exclude-server is true. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:param name="exclude-server" select="false()"/>
  <xsl:template match="@*|node()">
    <xsl:if test="not($exclude-server and self::server)">
      <xsl:copy>
        <xsl:apply-templates select="@*|node()"/>
      </xsl:copy>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
