using System;
using System.Windows.Forms;

namespace TransferAgentService
{
    /// <summary>
    /// A form that is never shown; its message loop runs on the thread that calls Create, so that
    /// the process receives system events, until Stop closes it.
    /// </summary>
    public class HiddenForm : Form
    {
        private static HiddenForm instance;

        public static void Create()
        {
            instance = new HiddenForm();
            Application.Run(instance);
        }

        /// <summary>
        /// Closes the form from any thread, which ends its message loop; does nothing when no form
        /// was created.
        /// </summary>
        public static void Stop()
        {
            var form = instance;
            if (form != null && form.IsHandleCreated)
            {
                form.BeginInvoke(new Action(form.Close));
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            base.SetVisibleCore(false);
        }
    }
}
