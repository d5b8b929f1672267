using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Web.UI.WebControls;
using System.Collections.Specialized;
using System.Web.UI;
using System.Collections;
using EVRIVIK.Common;

namespace EVRIVIK.Web 
{
	public class ObjectDataSource<T> : System.Web.UI.WebControls.ObjectDataSource
	{
		public bool AutoFixArguments { get; set; }
		public bool NoDispose { get; set; }
		/// <summary>
		/// Argument expressions captured by the Set methods, plus the method name recorded at that
		/// time for each operation.
		/// </summary>
		private IList<Expression> selectArguments, updateArguments, insertArguments, deleteArguments;
		private string selectMethodWithArgs, updateMethodWithArgs, deleteMethodWithArgs, insertMethodWithArgs;

		/// <summary>
		/// somethingSelected marks that a select ran; executingSelectCount stops a row-count call
		/// from overwriting lastSelectedData.
		/// </summary>
		bool somethingSelected = false;
		object lastSelectedData = null;
		bool executingSelectCount = false;

		public ObjectDataSource()
		{
			AutoFixArguments = true;

			// to avoid an object being disposed when the ObjectDataSource is disposed
			ObjectDisposing += delegate(object sender, ObjectDataSourceDisposingEventArgs args) {
				// When NoDispose is true the instance returned by the factory outlives this data
				// source.
				args.Cancel = NoDispose;
			};

			Selecting += new ObjectDataSourceSelectingEventHandler(OnSelecting);
			Inserting += new ObjectDataSourceMethodEventHandler(OnInserting);
			Updating += new ObjectDataSourceMethodEventHandler(OnUpdating);
			Deleting += new ObjectDataSourceMethodEventHandler(OnDeleting);
			Selected += new ObjectDataSourceStatusEventHandler(OnSelected);
		}

		private void OnSelected(object sender, ObjectDataSourceStatusEventArgs ea)
		{
			if (executingSelectCount) {
				return;
			}
			LastSelectedData = ea.ReturnValue;
		}

		public object LastSelectedData
		{
			get
			{
				// Reading this before any select has run triggers DataBind on the bound control,
				// which selects and fills the value through OnSelected.
				if (!somethingSelected && !string.IsNullOrEmpty(SelectMethod) && BoundControl != null)
				{
					BoundControl.DataBind();
				}

				return lastSelectedData;
			}
			protected set
			{
				lastSelectedData = value;
			}
		}

		/// <summary>
		/// Returns the first item in the last selected data that is a TP and passes func, or deflt
		/// if the data is not enumerable or nothing matches.
		/// </summary>
		public TP GetLastSelectedDataFirstDefault<TP>(Predicate<TP> func, TP deflt = default(TP))
		{
			var lstData = LastSelectedData as IEnumerable;
			if (lstData == null) {
				return deflt;
			}
			foreach (var dat in lstData)
			{
				if (dat is TP && func((TP)dat)) { return (TP)dat; }
			}
			return deflt;
		}


		private void OnDeleting(object sender, ObjectDataSourceMethodEventArgs ea)
		{
			// If DeleteMethod was changed directly after SetDeleteMethod, the captured arguments
			// no longer apply, so they are dropped and the parameters are left alone; the other
			// handlers follow the same rule.
			if (deleteMethodWithArgs != DeleteMethod) {
				deleteArguments = null;
				return;
			}

			if (AutoFixArguments) {
				FixMethodArguments(deleteMethodWithArgs, deleteArguments, ea.InputParameters);
			}
		}

		private void OnUpdating(object sender, ObjectDataSourceMethodEventArgs ea)
		{
			if (updateMethodWithArgs != UpdateMethod) {
				updateArguments = null;
				return;
			}

			if (AutoFixArguments) {
				FixMethodArguments(updateMethodWithArgs, updateArguments, ea.InputParameters);
			}
		}

		private void OnInserting(object sender, ObjectDataSourceMethodEventArgs ea)
		{
			if (insertMethodWithArgs != InsertMethod) {
				insertArguments = null;
				return;
			}

			if (AutoFixArguments) {
				FixMethodArguments(insertMethodWithArgs, insertArguments, ea.InputParameters);
			}
		}

		private void OnSelecting(object sender, ObjectDataSourceSelectingEventArgs ea)
		{
			somethingSelected = true;
			executingSelectCount = ea.ExecutingSelectCount;

			if (selectMethodWithArgs != SelectMethod)
			{
				selectArguments = null;
				return;
			}

			if (AutoFixArguments)
			{
				FixMethodArguments(selectMethodWithArgs, selectArguments, ea.InputParameters);
			}
		}

		public Control BoundControl { get; set; }

		protected virtual void FixMethodArguments(string methodName, IList<Expression> methodExpressionArguments, IOrderedDictionary outputParams)
		{
			if (methodExpressionArguments != null)
			{
				// Candidate methods are the public, non-generic methods of T whose name matches
				// case-insensitively and whose parameter count equals the number of captured
				// arguments.
				var data = typeof(T).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
					.Where(xm => string.Equals(methodName, xm.Name, StringComparison.OrdinalIgnoreCase) && !xm.IsGenericMethodDefinition)
					.Select(xm => new { met = xm, Params = xm.GetParameters() })
					.Where(xm => xm.Params.Length == methodExpressionArguments.Count)
					.ToArray();

				var count = methodExpressionArguments.Count;

				foreach (var xm in data)
				{
					var exprList = methodExpressionArguments;

					bool match = true;
					for (int i = 0; i < count; i++) {
						// A candidate matches only if every parameter type accepts the static type
						// of the expression at the same position; the first match wins.
						if (!xm.Params[i].ParameterType.IsAssignableFrom(exprList[i].Type)) {
							match = false;
							break;
						}
					}
					if (match)
					{
						// Example: for GetItems(int id, int max) with input keys {id, sort}, id is
						// kept, max is added by compiling and invoking its captured expression,
						// and sort is removed.
						var oldKeys = new List<string>(outputParams.Keys.Cast<string>());
						for (int i = 0; i < count; i++)
						{
							if (!oldKeys.Any(x => x.Equals(xm.Params[i].Name, StringComparison.InvariantCultureIgnoreCase)))
							{
								outputParams.Add(xm.Params[i].Name, Expression.Lambda(exprList[i]).Compile().DynamicInvoke());
							}
						}

						var parms = xm.Params.Select(x => x.Name).ToArray();

						foreach (var key in oldKeys)
						{
							if (!parms.Any(x => x.Equals(key, StringComparison.InvariantCultureIgnoreCase)))
							{
								outputParams.Remove(key);
							}
						}
						break;
					}
				}
			}
		}

		public ObjectDataSource<T> SetSelectMethod<TU>(Expression<Func<T, TU>> expression)
		{
			selectArguments = new List<Expression>();
			selectMethodWithArgs = SelectMethod = expression.GetMethodDetails(selectArguments);
			return this;
		}

		public ObjectDataSource<T> SetUpdateMethod<TU>(Expression<Func<T, TU>> expression)
		{
			updateArguments = new List<Expression>();
			updateMethodWithArgs = UpdateMethod = expression.GetMethodDetails(updateArguments);
			return this;
		}

		public ObjectDataSource<T> SetInsertMethod<TU>(Expression<Func<T, TU>> expression)
		{
			insertArguments = new List<Expression>();
			insertMethodWithArgs = InsertMethod = expression.GetMethodDetails(insertArguments);
			return this;
		}

		public ObjectDataSource<T> SetDeleteMethod<TU>(Expression<Func<T, TU>> expression)
		{
			deleteArguments = new List<Expression>();
			deleteMethodWithArgs = DeleteMethod = expression.GetMethodDetails(deleteArguments);
			return this;
		}

		public ObjectDataSource<T> SetSelectMethod(Expression<Action<T>> expression)
		{
			selectArguments = new List<Expression>();
			selectMethodWithArgs = SelectMethod = expression.GetMethodDetails(selectArguments);
			return this;
		}

		public ObjectDataSource<T> SetUpdateMethod(Expression<Action<T>> expression)
		{
			updateArguments = new List<Expression>();
			updateMethodWithArgs = UpdateMethod = expression.GetMethodDetails(updateArguments);
			return this;
		}

		public ObjectDataSource<T> SetInsertMethod(Expression<Action<T>> expression)
		{
			insertArguments = new List<Expression>();
			insertMethodWithArgs = InsertMethod = expression.GetMethodDetails(insertArguments);
			return this;
		}

		public ObjectDataSource<T> SetDeleteMethod(Expression<Action<T>> expression)
		{
			deleteArguments = new List<Expression>();
			deleteMethodWithArgs = DeleteMethod = expression.GetMethodDetails(deleteArguments);
			return this;
		}
	}
}
