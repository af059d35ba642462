/*
 * View models for a segmented selector. An entry holds an ordered segment list plus the selected
 * index and selected segment. Each segment carries text, icon, color and an enabled flag. Changes
 * are published through RaiseAndSetIfChanged so bound controls update.
 */
using System.Collections.Generic;
using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
	public class SegmentEntryViewModel : BaseEntryViewModel
	{
		private int _selectedIndex;
		private SegmentViewModel _selectedSegment;
		
		public Command<SegmentViewModel> SelectedSegmentCommand { get; set; }

		public List<SegmentViewModel> Segments { get; set; } = new List<SegmentViewModel>();

		/// <summary>
		/// Every add renumbers all segments, keeping Index equal to the list position.
		/// </summary>
		public void AddSegment(SegmentViewModel segment)
		{
			Segments.Add(segment);
			for (int i = 0; i < Segments.Count; i++)
				Segments[i].Index = i;
		}
		
		/// <summary>
		/// SelectedIndex and SelectedSegment are stored separately; this class does not keep them
		/// in step.
		/// </summary>
		public int SelectedIndex {
			get { return _selectedIndex; }
			set { RaiseAndSetIfChanged(() => SelectedIndex, ref _selectedIndex, value); }
        }

		public SegmentViewModel SelectedSegment
		{
			get { return _selectedSegment; }
			set { RaiseAndSetIfChanged(() => SelectedSegment, ref _selectedSegment, value); }
		}
	}

	public class SegmentViewModel : BaseObject
	{
		private string _text;
		private string _icon;
		private Color _color;
		private bool _isEnabled;

		/// <summary>
		/// Plain property with no change notification; AddSegment sets it.
		/// </summary>
		public int Index { get; set; }

		public string Text
		{
			get { return _text; }
			set { RaiseAndSetIfChanged(() => Text, ref _text, value); }
		}
		public string Icon
		{
			get { return _icon; }
			set { RaiseAndSetIfChanged(() => Icon, ref _icon, value); }
		}
		
		public Color Color
		{
			get { return _color; }
			set { RaiseAndSetIfChanged(() => Color, ref _color, value); }
		}

		public bool IsEnabled
		{
			get { return _isEnabled; }
			set { RaiseAndSetIfChanged(() => IsEnabled, ref _isEnabled, value); }
		}
	}
}
