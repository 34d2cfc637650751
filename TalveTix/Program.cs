/*
 * Entry point that runs DlgCustomInstallation as the main form on an STA thread until that form
 * closes.
 */
using System;
using System.Windows.Forms;

namespace TalveTix
{
  static class Program
  {
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.Run(new DlgCustomInstallation());
    }
  }
}
