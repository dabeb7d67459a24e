using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SysaBex.Helpers
{
    // Uniform look for forms and dialogs: the app icon, grid header colours and DPI following.
    internal static class UITheme
    {
        private static Icon? _icon;
        private static bool _tried;

        // QSLPrint.ico compiled in as a manifest resource, loaded once.
        public static Icon? AppIcon
        {
            get
            {
                // _tried is set before loading, so a missing or broken resource is tried only once
                // and null is returned from then on.
                if (_tried)
                    return _icon;
                _tried = true;
                try
                {
                    using var s = typeof(UITheme).Assembly.GetManifestResourceStream("QSLPrint.ico");
                    if (s != null)
                        _icon = new Icon(s);
                }
                catch
                {
                }
                return _icon;
            }
        }

        // Brand a form AND every control under it; grids get their header style.
        internal static void Apply(Control root)
        {
            if (root is Form f && AppIcon is { } icon)
                f.Icon = icon;
            // Only forms with AutoScaleMode.None follow DPI here; the others are left to Windows
            // Forms scaling.
            if (root is Form frm && frm.AutoScaleMode == AutoScaleMode.None)
                FollowDpi(frm);

            // Grids get the header style, but controls inside a grid are not visited.
            foreach (Control c in root.Controls)
            {
                if (c is DataGridView dgv)
                    ApplyGrid(dgv);
                else
                    Apply(c);
            }
        }

        // Shared header style for every grid.
        internal static void ApplyGrid(DataGridView dgv)
        {
            // With visual styles on, the header colours below would not show.
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = HeaderBack;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = HeaderText;
            // Keeps a selected header the same colour.
            dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = HeaderBack;
        }

        internal static readonly Color HeaderBack = Color.FromArgb(66, 76, 98);
        internal static readonly Color HeaderText = Color.White;

        // Forms without autoscaling follow the monitor's DPI themselves: the DPI a form was built
        // for is remembered, and on HandleCreated the form is re-scaled to the DPI of the screen it
        // is on.
        private static readonly ConditionalWeakTable<Form, StrongBox<int>> _builtDpi = new();

        private static void FollowDpi(Form f)
        {
            // A second Apply on the same form adds no second set of handlers.
            if (_builtDpi.TryGetValue(f, out _))
                return;
            var built = new StrongBox<int>(f.DeviceDpi); // what Size/Font/positions are built for
            _builtDpi.Add(f, built);
            f.HandleCreated += (_, _) => RescaleTo(f, built);
        }

        private static void RescaleTo(Form f, StrongBox<int> built)
        {
            int now = f.DeviceDpi;
            // Built at 96 and now at 144 gives k = 1.5. built is updated first, so a move back to
            // 96 scales by 0.667, relative to the current size.
            if (now <= 0 || built.Value <= 0 || now == built.Value)
                return;
            float k = (float)now / built.Value;
            built.Value = now;
            try
            {
                var loc = f.Location; // keep the window where it is
                f.SuspendLayout();
                f.Scale(new SizeF(k, k));
                f.Location = loc;
                f.ResumeLayout(true);
                AppLogger.App.Info($"DPI: {f.GetType().Name} rescaled x{k:0.###} to {now} dpi");
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("DPI rescale " + f.GetType().Name, ex);
            }
        }
    }
}
