// Stand-in for the Android host (Mono.Android): dialogs, widgets and toasts. Nothing is drawn: a
// dialog or toast is printed and kept, so a caller can read it and answer it as the user would
// (type into its text fields, press a button, pick an item).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Views
{
	public class View : Java.Lang.Object
	{
		public View(Context context)
		{
		}
	}
}

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		ClassText = 1,
		ClassNumber = 2,
		NumberVariationPassword = 16,
		TextVariationPassword = 128
	}

	public interface IInputFilter
	{
	}

	public class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
	{
		public InputFilterLengthFilter(int max)
		{
			Max = max;
		}

		public int Max { get; }
	}
}

namespace Android.Text.Method
{
	public class PasswordTransformationMethod : Java.Lang.Object
	{
		public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();
	}
}

namespace Android.Widget
{
	public enum Orientation
	{
		Horizontal = 0,
		Vertical = 1
	}

	public enum ToastLength
	{
		Short = 0,
		Long = 1
	}

	public class TextView : View
	{
		public TextView(Context context) : base(context)
		{
		}

		public string Text { get; set; } = string.Empty;
		public string Hint { get; set; }
	}

	/// <summary>
	/// Keeps at most the MaxLength of its filters, as the user can type no more.
	/// </summary>
	public class EditText : TextView
	{
		int _maxLength = int.MaxValue;

		public EditText(Context context) : base(context)
		{
		}

		public Android.Text.InputTypes InputType { get; set; }
		public Android.Text.Method.PasswordTransformationMethod TransformationMethod { get; set; }

		public new string Text
		{
			get => base.Text;
			set => base.Text = value.Length > _maxLength ? value.Substring(0, _maxLength) : value;
		}

		public void SetFilters(Android.Text.IInputFilter[] filters) =>
			_maxLength = filters.OfType<Android.Text.InputFilterLengthFilter>().Select(f => f.Max).DefaultIfEmpty(int.MaxValue).Min();
	}

	public class Button : TextView
	{
		readonly Action _click;

		internal Button(string text, Action click) : base(null)
		{
			Text = text;
			_click = click;
		}

		public bool PerformClick()
		{
			_click();
			return true;
		}
	}

	public class LinearLayout : View
	{
		public LinearLayout(Context context) : base(context)
		{
		}

		public Orientation Orientation { get; set; }

		public List<View> Children { get; } = new List<View>();

		public void AddView(View child) => Children.Add(child);
	}

	public class ListView : View
	{
		readonly Action<int> _itemClick;

		internal ListView(string[] items, Action<int> itemClick) : base(null)
		{
			Items = items;
			_itemClick = itemClick;
		}

		public string[] Items { get; }

		/// <summary>
		/// Does nothing here, whereas on Android scrolling moves the list's content.
		/// </summary>
		public void ScrollTo(int x, int y)
		{
		}

		public bool PerformItemClick(View view, int position, long id)
		{
			_itemClick(position);
			return true;
		}
	}

	public class Toast : Java.Lang.Object
	{
		readonly string _text;

		Toast(string text)
		{
			_text = text;
		}

		/// <summary>
		/// Every toast shown, oldest first.
		/// </summary>
		public static ConcurrentQueue<string> Shown { get; } = new ConcurrentQueue<string>();

		/// <summary>
		/// The duration and context are ignored; on Android the duration sets how long the toast
		/// stays on screen.
		/// </summary>
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

		public void Show()
		{
			Console.WriteLine("[Toast] " + _text);
			Shown.Enqueue(_text);
		}
	}
}

namespace Android.App
{
	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which)
		{
			Which = which;
		}

		public int Which { get; }
	}

	public enum DialogButtonType
	{
		Negative = -2,
		Positive = -1
	}

	public class AlertDialog : Java.Lang.Object
	{
		readonly Dictionary<DialogButtonType, Button> _buttons = new Dictionary<DialogButtonType, Button>();

		AlertDialog()
		{
		}

		/// <summary>
		/// The dialog on screen, the one shown last; null when none is showing.
		/// </summary>
		public static AlertDialog Current { get; private set; }

		public string Title { get; private set; }
		public string Message { get; private set; }
		public View View { get; private set; }
		public ListView ListView { get; private set; }

		public event EventHandler CancelEvent;

		public Button GetButton(int whichButton) => _buttons.TryGetValue((DialogButtonType)whichButton, out var button) ? button : null;

		public void Show()
		{
			Current = this;
			var items = ListView == null ? string.Empty : " (" + string.Join(" | ", ListView.Items) + ")";
			var buttons = string.Concat(_buttons.OrderByDescending(b => b.Key).Select(b => " [" + b.Value.Text + "]"));
			Console.WriteLine($"[Dialog] {Title}: {Message}{items}{buttons}");
		}

		public void Dismiss()
		{
			if (Current == this)
				Current = null;
		}

		public void Cancel()
		{
			Dismiss();
			CancelEvent?.Invoke(this, EventArgs.Empty);
		}

		public class Builder
		{
			readonly AlertDialog _dialog = new AlertDialog();

			public Builder(Context context)
			{
			}

			public Builder SetTitle(string title)
			{
				_dialog.Title = title;
				return this;
			}

			public Builder SetMessage(string message)
			{
				_dialog.Message = message;
				return this;
			}

			public Builder SetView(View view)
			{
				_dialog.View = view;
				return this;
			}

			/// <summary>
			/// Ignores its argument, so Cancel still works on any dialog; on Android, false keeps
			/// the back key from cancelling it.
			/// </summary>
			public Builder SetCancelable(bool cancelable) => this;

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Positive, text, handler);

			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Negative, text, handler);

			Builder SetButton(DialogButtonType type, string text, EventHandler<DialogClickEventArgs> handler)
			{
				_dialog._buttons[type] = new Button(text, () =>
				{
					_dialog.Dismiss();
					handler(_dialog, new DialogClickEventArgs((int)type));
				});
				return this;
			}

			/// <summary>
			/// checkedItem is ignored here; on Android it marks the item shown as selected.
			/// </summary>
			public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
			{
				_dialog.ListView = new ListView(items, position => handler(_dialog, new DialogClickEventArgs(position)));
				return this;
			}

			/// <summary>
			/// Returns the same dialog on every call, unlike Android, where each Create builds a
			/// new one.
			/// </summary>
			public AlertDialog Create() => _dialog;

			public AlertDialog Show()
			{
				_dialog.Show();
				return _dialog;
			}
		}
	}
}
