<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:x="http://schemas.microsoft.com/sqlserver/2008/07/extendedeventsconfig">
  <xsl:output method="text"/>
  <xsl:variable name="a">'</xsl:variable>
  <xsl:template match="/">
    <xsl:apply-templates select="x:event_sessions/x:event_session"/>
  </xsl:template>
  <xsl:template match="x:event_session">
    <xsl:value-of select="concat('CREATE EVENT SESSION [{',@name,'}] ON SERVER&#10;')"/>
    <xsl:apply-templates select="x:event|x:target"/>
    <xsl:text>&#10;WITH (MAX_MEMORY=</xsl:text>
    <xsl:value-of select="@maxMemory"/>
    <xsl:if test="not(@maxMemory)">4</xsl:if>
    <xsl:text> MB,EVENT_RETENTION_MODE=</xsl:text>
    <xsl:choose>
      <xsl:when test="@eventRetentionMode='allowMultipleEventLoss'">ALLOW_MULTIPLE_EVENT_LOSS</xsl:when>
      <xsl:when test="@eventRetentionMode='noEventLoss'">NO_EVENT_LOSS</xsl:when>
      <xsl:otherwise>ALLOW_SINGLE_EVENT_LOSS</xsl:otherwise>
    </xsl:choose>
    <xsl:text>,MAX_DISPATCH_LATENCY=</xsl:text>
    <xsl:value-of select="@dispatchLatency"/>
    <xsl:if test="not(@dispatchLatency)">30</xsl:if>
    <xsl:text> SECONDS,MAX_EVENT_SIZE=</xsl:text>
    <xsl:value-of select="@maxEventSize"/>
    <xsl:if test="not(@maxEventSize)">0</xsl:if>
    <xsl:text> KB,MEMORY_PARTITION_MODE=</xsl:text>
    <xsl:choose>
      <xsl:when test="@memoryPartitionMode='perNode'">PER_NODE</xsl:when>
      <xsl:when test="@memoryPartitionMode='perCpu'">PER_CPU</xsl:when>
      <xsl:otherwise>NONE</xsl:otherwise>
    </xsl:choose>
    <xsl:text>,TRACK_CAUSALITY=</xsl:text>
    <xsl:choose>
      <xsl:when test="@trackCausality='true'">ON</xsl:when>
      <xsl:otherwise>OFF</xsl:otherwise>
    </xsl:choose>
    <xsl:text>)&#10;</xsl:text>
  </xsl:template>
  <xsl:template match="x:event|x:target">
    <xsl:if test="position()&gt;1">,&#10;</xsl:if>
    <xsl:value-of select="concat('ADD ',translate(local-name(),'aegnrtv','AEGNRTV'),' ',@package,'.',@name,'(')"/>
    <xsl:for-each select="x:parameter">
      <xsl:choose>
        <xsl:when test="position()=1">SET </xsl:when>
        <xsl:otherwise>,</xsl:otherwise>
      </xsl:choose>
      <xsl:value-of select="concat(@name,'=N',$a)"/>
      <xsl:call-template name="q">
        <xsl:with-param name="s" select="@value"/>
      </xsl:call-template>
      <xsl:value-of select="$a"/>
    </xsl:for-each>
    <xsl:if test="x:action">
      <xsl:text>&#10;    ACTION(</xsl:text>
      <xsl:for-each select="x:action">
        <xsl:if test="position()&gt;1">,</xsl:if>
        <xsl:value-of select="concat(@package,'.',@name)"/>
      </xsl:for-each>
      <xsl:text>)</xsl:text>
    </xsl:if>
    <xsl:if test="x:predicate/*">
      <xsl:text>&#10;    WHERE (</xsl:text>
      <xsl:apply-templates select="x:predicate/*"/>
      <xsl:text>)</xsl:text>
    </xsl:if>
    <xsl:text>)</xsl:text>
  </xsl:template>
  <xsl:template match="x:leaf">
    <xsl:value-of select="concat('[',x:comparator/@package,'].[',x:comparator/@name,'](')"/>
    <xsl:for-each select="x:global">
      <xsl:value-of select="concat('[',@package,'].[',@name,']')"/>
    </xsl:for-each>
    <xsl:for-each select="x:event">
      <xsl:value-of select="concat('[',@field,']')"/>
    </xsl:for-each>
    <xsl:choose>
      <xsl:when test="contains(x:comparator/@name,'uint64')">
        <xsl:value-of select="concat(',(',x:value,'))')"/>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="concat(',N',$a)"/>
        <xsl:call-template name="q">
          <xsl:with-param name="s" select="string(x:value)"/>
        </xsl:call-template>
        <xsl:value-of select="concat($a,')')"/>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="x:and|x:or">
    <xsl:text>((</xsl:text>
    <xsl:apply-templates select="*[1]"/>
    <xsl:value-of select="concat(') ',translate(local-name(),'adnor','ADNOR'),' (')"/>
    <xsl:apply-templates select="*[2]"/>
    <xsl:text>))</xsl:text>
  </xsl:template>
  <xsl:template match="x:not">
    <xsl:text>(NOT (</xsl:text>
    <xsl:apply-templates select="*"/>
    <xsl:text>))</xsl:text>
  </xsl:template>
  <xsl:template name="q">
    <xsl:param name="s"/>
    <xsl:choose>
      <xsl:when test="contains($s,$a)">
        <xsl:value-of select="concat(substring-before($s,$a),$a,$a)"/>
        <xsl:call-template name="q">
          <xsl:with-param name="s" select="substring-after($s,$a)"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="$s"/>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
