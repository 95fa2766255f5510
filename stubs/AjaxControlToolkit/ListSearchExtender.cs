// Stands in for AjaxControlToolkit's ListSearchExtender. Its type-to-search on a list is client
// script and is not rebuilt here, so the control only holds its target and renders nothing.
using System.Web.UI;

namespace AjaxControlToolkit
{
    public class ListSearchExtender : Control
    {
        public string TargetControlID { get; set; }
    }
}
