/*
 * Base for editable text rows. It holds the displayed text, an error message and layout hints, and
 * defines the hook through which subclasses turn typed input into values. Subclasses override
 * UpdateValue and call InvokeEntryUpdate, which raises ValueEditedEvent with the raw input.
 */
using System;
using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
    public class EntryViewModel : BaseEntryViewModel
    {
        
        public delegate void ValueEdited(EntryViewModel entry);
        
        public virtual string PlaceHolder { get; set; }

        private string _error;
        
        public string Error
        {
            get { return _error; }
            set
            {
                SetProperty(ref _error, value);
            }
        }
        
        private string _text;
        public string Text
        {
            get { return _text; }
            set
            {
                SetProperty(ref _text, value);
            }
        }
        
        public double EntryMinimumWidth { get; set; } = -1;
        public double UnitLabelMinimumWidth { get; set; } = -1;
        public bool UpdateOnUnfocus { get; set; } = true;
        
        public EntryViewModel()
        {

        }
        
        /// <summary>
        /// Does nothing here; the numeric subclasses parse the input and set Error and Text.
        /// </summary>
        public virtual void UpdateValue(string input)
        {
        }

        public virtual void Focussed()
        {
            // don't show old error immediately when focussed, let typing triggers a new error message
            Error = String.Empty;
        }

        public event EventHandler ValueEditedEvent;
        
        /// <summary>
        /// A new args object is created each time. Its Error is not read back here, unlike the
        /// typed edit events in the numeric subclasses.
        /// </summary>
        public void InvokeEntryUpdate(string input)
        {
            var eventArgs = new EntryUpdateEventArgs(input);
            if (ValueEditedEvent != null)
            {
                ValueEditedEvent.Invoke(this, eventArgs);
            }
        }
    }
    
    /// <summary>
    /// Input is fixed at construction, while Error can be set by handlers.
    /// </summary>
    public class EntryUpdateEventArgs : EventArgs
    {
        public EntryUpdateEventArgs(string input)
        {
            Input = input;
        }

        public string Input { get; private set; }
        public string Error { get; set; }
    }
}
