/*
 * Two header sizes: Large with value 0, Small with 1.
 */
using System.Windows.Forms;
using System.Drawing.Design;

namespace System.Windows.Forms
{
    public enum AreaHeaderStyle
    {
        Large = 0,
        Small = 1,
    }
}
