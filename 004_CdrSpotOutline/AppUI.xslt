<?xml version="1.0" encoding="utf-8"?>
<!-- Read by the host from Programs64\Addons\CdrSpotOutline when it starts: adds the add-in's WPF control
     (CdrSpotOutline.Toolbar, created with the host's Application object) and a toolbar holding it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data"
                exclude-result-prefixes="frmwrk">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true"/>
  </frmwrk:uiconfig>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <itemData guid="a9e03b20-90d6-40da-84f1-4cda5c3e2660" type="wpfhost" enable="true"
                hostedType="Addons\CdrSpotOutline\CdrSpotOutline.dll,CdrSpotOutline.Toolbar"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/commandBars">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <commandBarData guid="e5136f6c-4e11-409a-9528-900f7e59ae9d" userCaption="CdrSpotOutline"
                      nonLocalizableName="CdrSpotOutline" type="toolbar">
        <toolbar>
          <item guidRef="a9e03b20-90d6-40da-84f1-4cda5c3e2660"/>
        </toolbar>
      </commandBarData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
