// Stand-in for the host application's base user control (Zenlelio.Micro.CoreControls): the tool
// controls derive from it.
using System.Windows.Controls;

namespace Zenlelio.Micro.CoreControls
{
    public partial class ExtendedUserControl : UserControl
    {
    }
}
