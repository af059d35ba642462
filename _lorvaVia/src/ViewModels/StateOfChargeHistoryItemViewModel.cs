/*
 * Presents one state-of-charge history entry for display, copying hours ago and percentage from
 * the model item into properties that notify through SetProperty.
 */
using _123Helpers;

namespace _lorvaVia.ViewModels
{
    public class StateOfChargeHistoryItemViewModel : BaseObject
    {
        string _title;
        int _hoursAgo;
        int _percentage;

        public StateOfChargeHistoryItemViewModel(_lorvaVia.Model.StateOfChargeHistoryItem log)
        {
            Load(log);
        }

        /// <summary>
        /// Can be called again to point the view model at another item; Title is left untouched and
        /// keeps its earlier value.
        /// </summary>
        public void Load(_lorvaVia.Model.StateOfChargeHistoryItem c)
        {
            HoursAgo = c.HoursAgo;
            Percentage = c.StateOfChargePercentage;
        }

        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                SetProperty(ref _title, value);
            }
        }

        /// <summary>
        /// Built on each read, e.g. 3 hours and 80 give "Hours ago: 3 : 80".
        /// </summary>
        public string DisplayText
        {
            get
            {
                return $"Hours ago: {HoursAgo} : {_percentage}";
            }
        }

        public int HoursAgo
        {
            get
            {
                return _hoursAgo;
            }

            set
            {
                SetProperty(ref _hoursAgo, value);
            }
        }

        public int Percentage
        {
            get
            {
                return _percentage;
            }

            set
            {
                SetProperty(ref _percentage, value);
            }
        }
    }
}
