using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// Shows an analyser flag as "Error" (true) or "Warning" (false), as ErrorWarningLogItem(bool) maps it.
	/// </summary>
	public class BooleanErrorWarningTypeConverter : BooleanConverter
	{
		public const string Error = "Error";
		public const string Warning = "Warning";

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is bool)
				return (bool)value ? Error : Warning;
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (text != null && text.Trim().Equals(Error, StringComparison.OrdinalIgnoreCase))
				return true;
			if (text != null && text.Trim().Equals(Warning, StringComparison.OrdinalIgnoreCase))
				return false;
			return base.ConvertFrom(context, culture, value);
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(new object[] { true, false });
		}
	}

	/// <summary>
	/// Expands a group of analyser flags ordered as PropertySorter orders them.
	/// </summary>
	public class BooleanErrorsWarningsListTypeConverter : PropertySorter
	{
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value != null && !(value is string))
				return "";
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}

	/// <summary>
	/// Drops down Error or Warning; on a group of flags the choice is set on every flag inside it.
	/// </summary>
	public class EWEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.DropDown;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (service == null)
				return value;
			ListBox list = new ListBox();
			list.Items.AddRange(new object[] { BooleanErrorWarningTypeConverter.Error, BooleanErrorWarningTypeConverter.Warning });
			list.Height = list.ItemHeight * 3;
			list.Click += delegate { service.CloseDropDown(); };
			service.DropDownControl(list);
			if (list.SelectedIndex < 0)
				return value;
			bool error = list.SelectedIndex == 0;
			if (value is bool)
				return error;
			SetAll(value, error);
			// The group object stays the same, so the grid does not repaint its rows by itself.
			Control view = service as Control;
			if (view != null)
				view.Invalidate();
			return value;
		}

		/// <summary>
		/// Sets every bool flag of a group, and of the groups inside it, to the given value.
		/// </summary>
		public static void SetAll(object group, bool error)
		{
			if (group == null)
				return;
			foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(group))
			{
				if (pd.PropertyType == typeof(bool) && !pd.IsReadOnly)
					pd.SetValue(group, error);
				else if (!pd.PropertyType.IsValueType && pd.PropertyType != typeof(string))
					SetAll(pd.GetValue(group), error);
			}
		}
	}
}
