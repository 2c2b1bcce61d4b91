<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Register Assembly="Drasanix.Editor" Namespace="Drasanix.Editor" TagPrefix="dx" %>
<script runat="server">
    void Content_ValueChanged(object sender, EventArgs e) {
        Shown.Text = Content.Text;
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Drasanix.Editor</title></head>
<body>
<form runat="server">
    <dx:Editor ID="Content" runat="server" Width="600px" Height="300px" Text="<p>Hello</p>" OnValueChanged="Content_ValueChanged" />
    <asp:Button ID="Save" runat="server" Text="Save" />
    <dx:Editor ID="Shown" runat="server" Width="600px" Height="0" ReadOnly="true" />
</form>
</body>
</html>
