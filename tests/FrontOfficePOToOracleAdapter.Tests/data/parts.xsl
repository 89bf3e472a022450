<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:n="http://www.biomni.com/Schemas" exclude-result-prefixes="n">
  <xsl:param name="by" />
  <xsl:template match="/">
    <Parts by="{$by}"><xsl:for-each select="//n:RequestItem"><Part><xsl:value-of select="n:PartNumber" /></Part></xsl:for-each></Parts>
  </xsl:template>
</xsl:stylesheet>
