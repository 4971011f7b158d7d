/*
 * Groups the System.Drawing colours for normal, disabled and hover states of one theme.
 */
using System.Drawing;

namespace DeployAssistant
{
    public class ThemeMode
    {
        public Color DisableForeColor;
        public Color ForeColor;
        public Color BackColor;
        public Color hoverBackColor;
        public Color hoverForeColor;
        public Color borderColor;
        public Color hoverBorderColor;   
    }
}
