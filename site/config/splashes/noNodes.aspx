<%@ Page Language="C#" AutoEventWireup="true" Inherits="Torrinex.CacheHandler.noNodes" %>
<!DOCTYPE html>
<html>
<head><title>Restoring the site</title></head>
<body>
  <form id="form1" runat="server">
    <p>This site has no content yet. Its data is being restored from its files.</p>
  </form>
</body>
</html>
