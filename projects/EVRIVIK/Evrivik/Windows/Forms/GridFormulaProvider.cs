/*
 * Evaluates a formula strictly left to right, with no operator precedence and no parentheses, over
 * decimal numbers and {column,row} cell references read from a Grid. Any exception, whether a
 * parse error, a bad reference or a malformed sequence, is caught and the result becomes NaN's
 * string form.
 */
using System;
using System.Text.RegularExpressions;

namespace Evrivik.Windows.Forms {
	public sealed class GridFormulaProvider {
		/// <summary>
		/// Assign applies to the first operand; Error means an operand was just used and an
		/// operator must come next.
		/// </summary>
		public enum MathOp { Error = -1, Assign, Add, Sub, Mul, Div }

		public static string ParseString(string formula, Grid grid) {
			try {
				double result = 0;

				MathOp op = MathOp.Assign;

				// Tokens are a braced reference, one of the four operators, or a run of digits and
				// dots; Match skips any other character, such as spaces or parentheses.
				Regex parser = new Regex(@"({[^}]+})|(/)|(\*)|(\+)|(-)|([0-9.]+)");
				Match m = parser.Match(formula);

				while(m != null && m.Success) {
					string token = m.Value;

					double operand;

					// Example "2+3*4": Assign gives 2, Add gives 5, Mul gives 20, so the result
					// differs from usual precedence.
					if(token[0] == '{')
						operand = GetCellValue(token, grid);
					else {
						if(token == "/") {
							op = MathOp.Div;
							m = m.NextMatch();
							continue;
						}
						else if(token == "-") {
							op = MathOp.Sub;
							m = m.NextMatch();
							continue;
						}
						else if(token == "+") {
							op = MathOp.Add;
							m = m.NextMatch();
							continue;
						}
						else if(token == "*") {
							op = MathOp.Mul;
							m = m.NextMatch();
							continue;
						}

						// A malformed number such as "1.2.3" throws here and ends as NaN.
						operand = Double.Parse(token);
					}

					switch(op) {
						case MathOp.Assign:
							result = operand;
							// Resetting to Error makes two operands in a row, as in "1 2", reach
							// the default case and fail. A leading minus works: "-5" sets Sub,
							// then 0 - 5 = -5.
							op = MathOp.Error;
							break;
						case MathOp.Add:
							result += operand;
							op = MathOp.Error;
							break;
						case MathOp.Sub:
							result -= operand;
							op = MathOp.Error;
							break;
						case MathOp.Mul:
							result *= operand;
							op = MathOp.Error;
							break;
						case MathOp.Div:
							// Dividing by zero follows double rules and gives Infinity, not NaN.
							result /= operand;
							op = MathOp.Error;
							break;
						default:
							throw new Exception("Error in math operation.");
					}

					m = m.NextMatch();
				}

				// A formula with no tokens returns "0", because result starts at 0.
				return result.ToString();
			}
			catch {
				return Double.NaN.ToString();
			}
		}

		private static double GetCellValue(string token, Grid grid) {
			// "{2,3}" becomes "2,3": the first number is the column and the second is the row.
			token = token.ToLower().Trim(new char[] { '{', '}' });

			int column = 0;
			string sColumn = "";
			string sRow = "";

			// Read numeric (0..n) column specifier.
			while(column < token.Length && token[column] != ',') {
				if(!Char.IsDigit(token[column]))
					throw new Exception("Invalid character.");

				sColumn += token[column++];
			}

			// A token without a comma has no row part and is rejected.
			if(column == token.Length)
				throw new Exception("No column specifier.");

			// Read numeric (0..n) row specifier.
			for(int row = column + 1; row < token.Length; row++) {
				if(!Char.IsDigit(token[row]))
					throw new Exception("Invalid character.");

				sRow += token[row];
			}

			// GetCell receives the row first; the referenced cell's text must parse as a number,
			// so a cell holding a formula like "=1+1" or null text ends in NaN.
			return Double.Parse(grid.GetCell(Int32.Parse(sRow), Int32.Parse(sColumn)).Text);
		}
	}
}
