/*
 * Wraps a DbCommand so that BeforeCommand handlers run when the wrapper is initialised and
 * AfterCommand handlers run when it is disposed, which fits a using block around the command's
 * use. CreateInit is the path that wires both handlers and fires the first event. A wrapper around
 * a null command, such as DefaultPrePostProcessor, raises neither event.
 */
using System.Data.Common;
using System;

namespace EVRIVIK.DataAccess
{
	public class DbCommandPrePostProcessor<T> : IDisposable where T : DbCommand
	{
		protected DbCommandPrePostProcessor(T cmd)
		{
			Command = cmd;
		}

		public static DbCommandPrePostProcessor<T> Create(T value)
		{
			return new DbCommandPrePostProcessor<T>(value);
		}
		public static DbCommandPrePostProcessor<T> CreateInit(T value, Action<T> beforeCommand, Action<T> afterCommand)
		{
			var cmdProcessor = DbCommandPrePostProcessor<T>.Create(value);
			cmdProcessor.BeforeCommand += beforeCommand;
			cmdProcessor.AfterCommand += afterCommand;
			return cmdProcessor.Init();
		}
		/// <summary>
		/// Fires BeforeCommand immediately, so handlers must be attached before this runs, as
		/// CreateInit does.
		/// </summary>
		protected DbCommandPrePostProcessor<T> Init()
		{
			var nullableCmd = Command;

			if (nullableCmd == null)
			{
				return this;
			}

			OnBeforeCommand(nullableCmd);
			return this;
		}

		public event Action<T> BeforeCommand;
		public event Action<T> AfterCommand;

		protected virtual void OnBeforeCommand(T obj)
		{
			var action = BeforeCommand;
			if (action != null)
			{
				action(obj);
			}
		}
		protected virtual void OnAfterCommand(T obj)
		{
			var action = AfterCommand;
			
			if (action != null)
			{
				action(obj);
			}
		}

		/// <summary>
		/// Command is cleared after AfterCommand fires, so a second Dispose returns without raising
		/// it again.
		/// </summary>
		public void Dispose()
		{
			var nullableCmd = Command;

			if (nullableCmd == null)
			{
				return;
			}

			OnAfterCommand(nullableCmd);
			Command = null;
		}

		public T Command { get; private set; }

		public static DbCommandPrePostProcessor<T> DefaultPrePostProcessor = Create(null);

	}
}
