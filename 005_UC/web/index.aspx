<%@ Page Language="C#" %>
<%@ Register TagPrefix="apl" Namespace="Tutorial" Assembly="tutorial" %>
<apl:index runat="server" Directory="tutorial" PageFile="page.htm" ExplanationFile="explanation.htm" PageBack="default.aspx" bgcolor="#eeeeee" />
