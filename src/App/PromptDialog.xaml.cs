using System.Windows.Controls;

namespace App {
    internal sealed partial class PromptDialog : BaseWindow {
        /// <summary>
        /// Backing value kept apart from the text box, so it can be set before the named controls
        /// exist.
        /// </summary>
        private string firstValue;

        private string secondValue;

        public PromptDialog() {
            InitializeComponent();
            ShowCloseButton = true;
        }

        internal string GetFirstValue() {
            return this.FirstBox != null ? this.FirstBox.Text : this.firstValue;
        }

        internal void SetFirstValue(string value) {
            this.firstValue = value;
            // The box is null until InitializeComponent has run; the value is still stored and
            // read back by the getter until then. Once the box exists, the getter reads what it
            // holds, typed text included.
            if (this.FirstBox != null) {
                this.FirstBox.Text = value;
            }
        }

        internal string GetSecondValue() {
            return this.SecondBox != null ? this.SecondBox.Text : this.secondValue;
        }

        internal void SetSecondValue(string value) {
            this.secondValue = value;
            if (this.SecondBox != null) {
                this.SecondBox.Text = value;
            }
        }
    }
}
