<%@ WebService Language="C#" CodeBehind="FrontOfficePOToOracleAdapter.asmx.cs" Class="FrontOfficePOToOracleAdapter.FrontOfficePOToOracleAdapter" %>
