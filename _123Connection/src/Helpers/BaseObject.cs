/*
 * Raises PropertyChanged for bindable classes. SetProperty stores a value and notifies only when
 * the value differs, and the expression overloads take the property name from a lambda such as ()
 * => Name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace _123Helpers
{
	/// <summary>
	/// Base of the bindable model and view model classes.
	/// </summary>
	public class BaseObject : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Returns false without raising the event when the old and new values are equal by the
		/// type's default comparer. The name defaults to the calling property's name.
		/// </summary>
		protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;

			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}

		protected void RaiseAndSetIfChanged<T>(Expression<Func<T>> property, ref T field, T value)
		{
			// The cast needs the lambda body to be a plain member access; any other expression
			// throws InvalidCastException.
			SetProperty(ref field, value, ((MemberExpression)property.Body).Member.Name);
		}

		public void RaisePropertyChanged(string propertyName)
		{
			OnPropertyChanged(propertyName);
		}

		protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
		{
			OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
		}

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
