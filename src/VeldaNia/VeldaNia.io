<?xml version="1.0" encoding="utf-8"?>
<dsIO>
  <io><Name>Lamp</Name><FullName>Main lamp</FullName></io>
  <io><Name>Siren</Name><FullName>Alarm siren</FullName></io>
</dsIO>
