/*
 * Creates a typed ObjectDataSource next to a control and optionally binds the control to it. The
 * short overloads all lead to the four-argument one, passing false for each flag they omit.
 */
using System;
using System.Web.UI;
using EVRIVIK.Common;
using System.Reflection;
using System.Globalization;
using System.Web.UI.WebControls;

namespace EVRIVIK.Web 
{
	public static class DataSourceUtils
	{
		public static ObjectDataSource<T> CreateObjectDataSource<T>(this Control ctl, T ds)
		{
			return CreateObjectDataSource<T>(ctl, () => ds);
		}

		public static ObjectDataSource<T> CreateObjectDataSource<T>(this Control ctl, Func<T> dsf)
		{
			return CreateObjectDataSource<T>(ctl, dsf, false);
		}

		public static ObjectDataSource<T> CreateObjectDataSource<T>(this Control ctl, Func<T> dsf, bool notAssign)
		{
			return CreateObjectDataSource<T>(ctl, dsf, notAssign, false);
		}

		public static ObjectDataSource<T> CreateObjectDataSource<T>(this Control ctl, Func<T> dsf, bool notAssign, bool noDispose)
		{
			// Builds the ID from the control ID and the type name with dots replaced, so the ID
			// stays a single token.
			string dsId = ctl.ID + "_ObjectDataSource_" + typeof(T).FullName.Replace('.', '_');
			string baseId = dsId;
			int i = 0;
			// Adds a counter suffix until the ID is unique among the parent's controls. For
			// example, if "grid_ObjectDataSource_A_B" is taken, the loop tries "..._0", then
			// "..._1", and so on.
			while (ctl.Parent.FindControl(dsId) != null)
			{
				dsId = baseId + "_" + (i++).ToString(CultureInfo.InvariantCulture);
			}

			var tpt = new ObjectDataSource<T>() { ID = dsId, TypeName = typeof(T).AssemblyQualifiedName, NoDispose = noDispose };
			// The factory runs only when the data source needs an instance, so a lazy Func is
			// evaluated per operation rather than here.
			tpt.ObjectCreating += delegate(object o, ObjectDataSourceEventArgs args) {
				args.ObjectInstance = dsf();
			};

			ctl.Parent.Controls.Add(tpt);
			if (!notAssign)
			{
				tpt.BoundControl = ctl;
				// Prefers DataSourceID, as data-bound web controls have. Controls that only expose
				// DataSource get the object itself, and controls with neither are left unbound.
				var pi = ctl.GetType().GetProperty("DataSourceID", BindingFlags.Instance | BindingFlags.Public);
				if (pi != null)
				{
					pi.SetValue(ctl, tpt.ID, null);
				}
				else
				{
					pi = ctl.GetType().GetProperty("DataSource", BindingFlags.Instance | BindingFlags.Public);
					if (pi != null)
					{
						pi.SetValue(ctl, tpt, null);
					}
				}
			}
			return tpt;
		}
	}
}
