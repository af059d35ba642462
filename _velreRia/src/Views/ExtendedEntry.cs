/*
 * An Entry control that binds its placeholder, text, error, editability and enabled state to
 * same-named properties of its binding context, and pushes the typed text back to an
 * EntryViewModel through UpdateValue. Text is pushed on Completed whenever a view model is
 * present, on Unfocused only when the view model asks for it, and through TriggerUpdate or
 * OnUnfocus when those are called. A non-empty Error turns the text red, and the first captured
 * color returns once it clears. OnFocus, OnUnfocus, OnTextInput and OnTap are public hooks that
 * set focus state or raise events.
 */
using System;
using _velreRia.ViewModels;
using Xamarin.Forms;

namespace _velreRia.Views
{
  public class ExtendedEntry : Entry
  {
    public ExtendedEntry()
    {
      Style = SharedStyles.GetStyle(SharedStylesEnum.Entry);
      // These paths are resolved against whatever object is the BindingContext, so any context
      // exposing these property names drives the control, not only an EntryViewModel.
      this.SetBinding(Entry.PlaceholderProperty, "PlaceHolder");
      this.SetBinding(Entry.TextProperty, "Text");
      this.SetBinding(ErrorProperty, "Error");
      this.SetBinding(IsEditableProperty, "IsEditable");
      this.SetBinding(VisualElement.IsEnabledProperty, "IsEnabled");
      // Losing focus pushes text only when the view model opts in with UpdateOnUnfocus, whereas
      // Completed below pushes whenever a view model exists.
      Unfocused += (sender, e) =>
                     {
                       if (ViewModel == null || !ViewModel.UpdateOnUnfocus)
                         return;

                       ViewModel.UpdateValue(Text);
                     };

      Completed += (sender, e) =>
                     {
                       if (ViewModel == null)
                         return;

                       ViewModel.UpdateValue(Text);
                     };
    }

    public void TriggerUpdate()
    {
      ViewModel?.UpdateValue(Text);
    }
    
    /// <summary>
    /// Null whenever the BindingContext is not an EntryViewModel, in which case every push of text
    /// is skipped.
    /// </summary>
    public EntryViewModel ViewModel => BindingContext as EntryViewModel;

    /// <summary>
    /// Defaults to "#" and is two-way.
    /// </summary>
    public static readonly BindableProperty PlaceholderFormatStringProperty = 
      BindableProperty.Create("PlaceholderFormatString",
                                  typeof (string), 
                                  typeof (ExtendedEntry), 
                                  "#",
                                  BindingMode.TwoWay,
                                propertyChanged: OnPropertyChanged);
    public string PlaceholderFormatString
    {
      get => (string) GetValue(PlaceholderFormatStringProperty);
      set => SetValue(PlaceholderFormatStringProperty, value);
    }
    
    public static readonly BindableProperty FormatStringProperty = 
      BindableProperty.Create("FormatString",
                              typeof (string), 
                              typeof (ExtendedEntry), 
                              "#",
                              BindingMode.TwoWay,
                              propertyChanged: OnPropertyChanged);
    public string FormatString
    {
      get => (string) GetValue(FormatStringProperty);
      set => SetValue(FormatStringProperty, value);
    }
    
    /// <summary>
    /// Every change, including one arriving through the binding to "Error", goes through
    /// OnErrorPropertyChanged to recolor the text.
    /// </summary>
    public static readonly BindableProperty ErrorProperty = 
      BindableProperty.Create("ErrorProperty", 
                              typeof(string),
                              typeof(ExtendedEntry), 
                              "", 
                              BindingMode.TwoWay,
                              propertyChanged: OnErrorPropertyChanged);

    public string Error
    {
      get => (string) GetValue(ErrorProperty);
      set => SetValue(ErrorProperty, value);
    }

    private static void OnErrorPropertyChanged(object bindable, object oldValue, object newValue)
    {
      var view = bindable as ExtendedEntry;
      view?.UpdateError();
    }
                                
    public static readonly BindableProperty NumericTypeProperty = 
      BindableProperty.Create("NumericTypeProperty", 
                              typeof(NumericTypeEnum),
                              typeof(ExtendedEntry), 
                              NumericTypeEnum.Unknown, 
                              BindingMode.TwoWay,
                              propertyChanged: OnPropertyChanged);

    public NumericTypeEnum NumericType
    {
      get => (NumericTypeEnum) GetValue(NumericTypeProperty);
      set => SetValue(NumericTypeProperty, value);
    }
    
    public static readonly BindableProperty SelectAllOnFocusProperty = 
      BindableProperty.Create("SelectAllOnFocusProperty", 
                              typeof(bool),
                              typeof(ExtendedEntry), 
                              false, 
                              BindingMode.TwoWay,
                              propertyChanged: OnPropertyChanged);

    public bool SelectAllOnFocus
    {
      get => (bool) GetValue(SelectAllOnFocusProperty);
      set => SetValue(SelectAllOnFocusProperty, value);
    }

    private static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }
    
    Color? _normalColor;

    public void UpdateError()
    {
      // Null marks the normal color as not yet captured. It is read once, before any red is
      // applied, so clearing the error restores it.
      if (_normalColor == null)
        _normalColor = TextColor;
      
      // For example, Error "Required" gives red text, while null or "" gives back the color
      // captured on the first call.
      TextColor = string.IsNullOrEmpty(Error) ? _normalColor.Value : Color.Red;
    }

    public static readonly BindableProperty IsEditableProperty = 
      BindableProperty.Create("IsEditableProperty", 
                              typeof(bool),
                              typeof(ExtendedEntry), 
                              true, 
                              BindingMode.TwoWay,
                              propertyChanged: OnIsEditableChanged);
    
    public bool IsEditable
    {
      get => (bool) GetValue(IsEditableProperty);
      set => SetValue(IsEditableProperty, value);
    }

    private static void OnIsEditableChanged(BindableObject bindable, object oldValue, object newValue)
    {
      var entry = bindable as ExtendedEntry;
      if (entry == null)
        return;

      // IsEditable false also sets IsEnabled false, and since IsEnabled has its own binding as
      // well, whichever of the two changes last decides the state.
      entry.IsEnabled = (bool) newValue;
    }

    public virtual void OnFocus()
    {
      // Arms OnUnfocus, which pushes text only after this has run.
      IsFocusedCustom = true;
    }
    
    public bool IsFocusedCustom { get; set; }

    public virtual void OnUnfocus()
    {
      // Without a prior OnFocus this does nothing, so calling it twice in a row pushes the text at
      // most once.
      if (ViewModel == null || !IsFocusedCustom)
        return;

      ViewModel.UpdateValue(Text);
      // Cleared only after a push; when ViewModel is null the flag stays set.
      IsFocusedCustom = false;
    }
    
    public event EventHandler<TextChangedEventArgs> TextInputted;

    public void OnTextInput(string text)
    {
      // The old text is always reported as empty and the new text is the given input, whatever the
      // entry currently holds.
      var toSend = new TextChangedEventArgs(string.Empty, text);

      TextInputted?.Invoke(this, toSend);
    }
    
    public event EventHandler Tap;

    public void OnTap()
    {
      // Handlers receive null EventArgs, so they must not read the second argument.
      Tap?.Invoke(this, null);
    }
  }
}
