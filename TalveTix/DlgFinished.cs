/*
 * Completion dialog whose caller must set the public fields before it is shown, because Load reads
 * them. Load sets the title and the localized completion text from sSelectModuleName, and it hides
 * Print Test Page when bNotShowPrintButton is true. The test page reuses the label's finished
 * text, so it always matches what the dialog shows.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace TalveTix
{
  /// <summary>
  /// Finish dialog opened when the install worker completes. Print Test Page prints one page on
  /// the default printer, and Finish closes the hidden install dialog so the program ends.
  /// </summary>
  public class DlgFinished : System.Windows.Forms.Form
  {
    #region class members

    private System.Windows.Forms.Label DlgFinished_label_Top;
    private System.Windows.Forms.Button DlgFinished_button_PrintTestPage;
    private System.Windows.Forms.Button DlgFinished_button_Finish;

    /// <summary>
    /// Shared by all instances. Lookups by key go to the localize resource embedded in this
    /// assembly and follow the current UI culture.
    /// </summary>
    static System.Resources.ResourceManager SysLanguageRM = new System.Resources.ResourceManager("TalveTix.Resourcees.localize",
        System.Reflection.Assembly.GetExecutingAssembly());

    public string sSelectModuleName;
    public string sSelectModuleType;
    public bool bNotShowPrintButton;
    public DlgCustomInstallation DlgCustomInstallation1;

    #endregion
    #region constructor

    public DlgFinished()
    {
      InitializeComponent();
    }
    #endregion
    #region events

    private void DlgFinished_Load(System.Object sender, System.EventArgs e)
    {
      this.Text = sSelectModuleName;
      // The resource string is used as a format pattern, and any {0} in it receives the module
      // name.
      this.DlgFinished_label_Top.Text = String.Format(SysLanguageRM.GetString("Str_Installation_Complete"), sSelectModuleName);
      this.DlgFinished_button_PrintTestPage.Visible = !bNotShowPrintButton;
    }

    private void DlgFinished_button_PrintTestPage_Click(object sender, System.EventArgs e)
    {
      try
      {
        // Print raises PrintPage once, and because HasMorePages is never set, a single page is
        // printed. Errors such as a missing printer appear in a message box instead of
        // propagating.
        PrintDocument testPage = new PrintDocument();
        testPage.PrintPage += new PrintPageEventHandler(this.testPage_PrintPage);
        testPage.Print();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void testPage_PrintPage(object sender, PrintPageEventArgs e)
    {
      // Draws the label text in the form's font at the top-left corner of the margin area.
      e.Graphics.DrawString(this.DlgFinished_label_Top.Text, this.Font, Brushes.Black, e.MarginBounds.Location);
    }

    private void DlgFinished_button_Finish_Click(object sender, System.EventArgs e)
    {
      this.Close();
      // DlgCustomInstallation1 must be assigned before Finish is clicked, or this line throws
      // NullReferenceException after this dialog has already closed.
      DlgCustomInstallation1.Close();
    }

    #endregion
    #region designer

    private void InitializeComponent() // designer generated code
    {
      this.DlgFinished_label_Top = new System.Windows.Forms.Label();
      this.DlgFinished_button_PrintTestPage = new System.Windows.Forms.Button();
      this.DlgFinished_button_Finish = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // DlgFinished_label_Top
      // 
      this.DlgFinished_label_Top.AutoSize = true;
      this.DlgFinished_label_Top.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DlgFinished_label_Top.Location = new System.Drawing.Point(14, 11);
      this.DlgFinished_label_Top.Name = "DlgFinished_label_Top";
      this.DlgFinished_label_Top.Size = new System.Drawing.Size(140, 14);
      this.DlgFinished_label_Top.TabIndex = 2;
      // 
      // DlgFinished_button_PrintTestPage
      // 
      this.DlgFinished_button_PrintTestPage.Location = new System.Drawing.Point(145, 66);
      this.DlgFinished_button_PrintTestPage.Name = "DlgFinished_button_PrintTestPage";
      this.DlgFinished_button_PrintTestPage.Size = new System.Drawing.Size(120, 29);
      this.DlgFinished_button_PrintTestPage.TabIndex = 1;
      this.DlgFinished_button_PrintTestPage.Text = SysLanguageRM.GetString("Str_Print_Test_Page");
      this.DlgFinished_button_PrintTestPage.Click += new System.EventHandler(this.DlgFinished_button_PrintTestPage_Click);
      // 
      // DlgFinished_button_Finish
      // 
      this.DlgFinished_button_Finish.Location = new System.Drawing.Point(271, 66);
      this.DlgFinished_button_Finish.Name = "DlgFinished_button_Finish";
      this.DlgFinished_button_Finish.Size = new System.Drawing.Size(86, 29);
      this.DlgFinished_button_Finish.TabIndex = 0;
      this.DlgFinished_button_Finish.Text = SysLanguageRM.GetString("Str_Finish");
      this.DlgFinished_button_Finish.Click += new System.EventHandler(this.DlgFinished_button_Finish_Click);
      // 
      // DlgFinished
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.White;
      this.ClientSize = new System.Drawing.Size(371, 108);
      this.ControlBox = false;
      this.Controls.Add(this.DlgFinished_button_Finish);
      this.Controls.Add(this.DlgFinished_button_PrintTestPage);
      this.Controls.Add(this.DlgFinished_label_Top);
      this.Font = new System.Drawing.Font("Times New Roman", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "DlgFinished";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Load += new System.EventHandler(this.DlgFinished_Load);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

  }
}
