/*
 * Holds the shared state of one settings row: visibility, icon, title, subtitle, tooltip, and
 * enabled, editable and selected flags, each set through SetProperty. The subtitle and tooltip
 * setters keep their matching visibility flags in step, so views can bind visibility without
 * converters. A tap reaches OnTapped, which raises TappedEvent; the row subclasses call the base
 * first and then run their own command.
 */
using _123Helpers;
using System;
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
    public class BaseEntryViewModel : BaseViewModel
    {
        protected readonly SystemLog _log = new SystemLog(typeof(BaseEntryViewModel));

        /// <summary>
        /// Rows start visible, enabled and editable; Selected starts false.
        /// </summary>
        private bool _isVisible = true;
        public bool IsVisible
        {
            get { return _isVisible; }
            set { SetProperty(ref _isVisible, value); }
        }

        private string _icon;
        public string Icon
        {
            get { return _icon; }
            set { SetProperty(ref _icon, value); }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _subTitle;
        public string SubTitle
        {
            get { return _subTitle; }
            set
            {
                SetProperty(ref _subTitle, value);
                // Null or empty text hides the subtitle, so SubTitle = "" also sets
                // SubTitleVisible to false, and a value assigned to SubTitleVisible directly is
                // overwritten by the next SubTitle set.
                SubTitleVisible = !string.IsNullOrEmpty(value);
            }
        }

        private bool _subTitleVisible;
        public bool SubTitleVisible
        {
            get { return _subTitleVisible; }
            set { SetProperty(ref _subTitleVisible, value); }
        }


        private string _toolTip;
        public string Tooltip
        {
            get { return _toolTip; }
            set
            {
                SetProperty(ref _toolTip, value);
                // Same rule as SubTitle: a null or empty tooltip clears TooltipVisible.
                TooltipVisible = !string.IsNullOrEmpty(value);
            }
        }
        private bool _toolTipVisible;
        public bool TooltipVisible
        {
            get { return _toolTipVisible; }
            set { SetProperty(ref _toolTipVisible, value); }
        }


        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { SetProperty(ref _isEnabled, value); }
        }
        private bool _isEditable = true;
        public bool IsEditable
        {
            get { return _isEditable; }
            set { SetProperty(ref _isEditable, value); }
        }
        private bool _selected;
        public bool Selected
        {
            get { return _selected; }
            set { SetProperty(ref _selected, value); }
        }

        public event EventHandler TappedEvent;
        public virtual void OnTapped()
        {
            // Passes null rather than EventArgs.Empty as the event arguments, so handlers must not
            // read them.
            TappedEvent?.Invoke(this, null);
        }

        public Command ShowTooltipCommand { get; set; }
    }
}
