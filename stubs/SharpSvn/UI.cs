// Stand-in for the SharpSvn library: binding a user interface to the client. svn runs
// non-interactively here and shows no dialog, so the binding is kept only.
using System.Windows.Forms.Design;

namespace SharpSvn.UI
{
    public class SvnUIBindArgs
    {
        public IUIService UIService { get; set; }
    }

    public static class SvnUI
    {
        public static void Bind(SvnClient client, SvnUIBindArgs args)
        {
        }
    }
}
