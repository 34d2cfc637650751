/*
 * Empty form type that adds nothing of its own to Form.
 */
namespace TalveTix
{
  public class DlgConnectDevice : System.Windows.Forms.Form
  {
  }
}
