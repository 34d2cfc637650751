/*
 * Empty form type that adds no controls or behaviour to Form.
 */
namespace TalveTix
{
  public class DlgSelectComponents : System.Windows.Forms.Form
  {
  }
}
