/*
 * Builds a fixed, auto-sizing About dialog. It stacks an optional banner, the product text,
 * clickable web links and an OK button in one top-down flow panel.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SysaBex.Helpers;

namespace QSLPrint;

/// <summary>About dialog.</summary>
internal sealed class AboutForm : Form
{
    public AboutForm()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        Text = "About QSLPrint";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // With GrowAndShrink on both the form and the panel, the window takes its size from its
        // content and not from a set ClientSize.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16),
            WrapContents = false
        };

        var bannerImage = SplashForm.Logo("About.png");
        // The banner is optional, and when no image is returned the text starts at the top.
        if (bannerImage is not null)
        {
            panel.Controls.Add(new PictureBox
            {
                Image = bannerImage,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(320, 320 * bannerImage.Height / bannerImage.Width),
                Margin = new Padding(3, 0, 3, 8)
            });
        }

        panel.Controls.Add(new Label
        {
            Text = "QSLPrint v1.0.19",
            AutoSize = true,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold)
        });
        panel.Controls.Add(new Label
        {
            Text = "QSL labels, label sheets and pre-printed QSL cards from any ADIF log.",
            AutoSize = true,
            Margin = new Padding(3, 6, 3, 3)
        });
        panel.Controls.Add(new Label
        {
            Text = "Part of SysaBex - by TORVEVO.",
            AutoSize = true,
            Margin = new Padding(3, 3, 3, 10)
        });

        foreach (var url in new[]
        {
            "https://sysabex.example",
            "https://www.dordemex.example",
            "https://www.torvevo.example"
        })
        {
            // The link shows the address without its scheme but opens the full one.
            var link = new LinkLabel { Text = url.Replace("https://", ""), AutoSize = true };
            link.LinkClicked += (_, _) =>
            {
                // UseShellExecute hands the address to the system's default handler. Any failure
                // to start it is swallowed, so the dialog stays open.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            };
            panel.Controls.Add(link);
        }

        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new Size(80, 0),
            Margin = new Padding(3, 14, 3, 3)
        };
        panel.Controls.Add(ok);
        // The same button handles both Enter and Esc, and either one closes the dialog with OK.
        CancelButton = AcceptButton = ok;

        Controls.Add(panel);
        UITheme.Apply(this);
        ResumeLayout(false);
        PerformLayout();
    }
}
