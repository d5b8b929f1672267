/*
 * Reuses the Interactions endpoint and entity of InteractionCalls, but each Select asks only for
 * completed interactions and ignores the filter and query the caller passes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;

using DaltaLio.DL.AE.API.Classes;

namespace DaltaLio.DL.AE.API
{
	public class CompletedInteractionCalls : InteractionCalls
	{
		public static new APICalls Resolve()
		{
			return APICalls.Resolve(typeof(CompletedInteractionCalls));
		}

		public override IList Select(Connection conn, string filter = null, string qs = null)
		{
			return base.Select(conn, "isCompleted eq true", "completed=true");
		}

	}
}
