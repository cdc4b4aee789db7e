// Stand-in for MetroFramework's MetroForm (not served here): the form's base class, a plain Form.
namespace MetroFramework.Forms
{
    public class MetroForm : System.Windows.Forms.Form
    {
    }
}
