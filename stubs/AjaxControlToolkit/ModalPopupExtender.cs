// Stands in for AjaxControlToolkit's ModalPopupExtender. There is no client-side popup: the popup
// control is made visible for the response of a request that called Show, and hidden otherwise.
using System;
using System.Web.UI;

namespace AjaxControlToolkit
{
    public class ModalPopupExtender : Control
    {
        private bool showing;

        public string TargetControlID { get; set; }

        public string PopupControlID { get; set; }

        public void Show()
        {
            showing = true;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            Control popup = FindPopup();
            if (popup != null)
            {
                popup.Visible = showing;
            }
        }

        private Control FindPopup()
        {
            if (string.IsNullOrEmpty(PopupControlID))
            {
                return null;
            }

            Control popup = NamingContainer != null ? NamingContainer.FindControl(PopupControlID) : null;
            if (popup == null && Page != null)
            {
                popup = Page.FindControl(PopupControlID);
            }
            return popup;
        }
    }
}
