/*
 * The bridge the Server Explorer page calls; everything it offers comes from BrowserBridge.
 */
namespace Pelbedex.TM1.UI
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ServerExplorerBrowserBridge : BrowserBridge
    {
        public ServerExplorerBrowserBridge(App app, ServerExplorer explorer, BrowserEventManager browserEventManager) : base(app, explorer, browserEventManager)
        {
        }
    }
}
