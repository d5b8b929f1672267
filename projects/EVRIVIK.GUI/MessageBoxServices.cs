/*
 * Wraps MessageBox.Show in static helpers for error, information and alert notices and for yes/no
 * confirmations, with chained overloads filling in default captions, icons and default buttons.
 * Confirmation builds a longer prompt: statements are added through typed helpers whose format
 * text comes from a tag on each StatementType member. A blank line is inserted whenever the
 * statement type changes, and ToString appends a "By choosing" block explaining each button that
 * has an instruction. DisplayConfirmation(Confirmation) takes its button set and default button
 * from that object's Buttons and DefaultButton properties.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Text;
using EVRIVIK.Reflection;

namespace EVRIVIK.GUI
{

	public class MessageBoxServices
	{

		/// <summary>
		/// OK-only notices that differ only in icon; each one-argument overload supplies a fixed
		/// caption.
		/// </summary>
		public class Attention
		{


			public static void DisplayError( string text )
			{

				DisplayError( text, "Error" );

			}


			public static void DisplayError( string text, string caption )
			{

				System.Windows.Forms.MessageBox.Show
				(
					text,
					caption,
					MessageBoxButtons.OK,
					MessageBoxIcon.Hand
				);

			}


			public static void DisplayInformation( string text )
			{

				DisplayInformation( text, "Information" );

			}


			public static void DisplayInformation( string text, string caption )
			{

				System.Windows.Forms.MessageBox.Show
				(
					text,
					caption,
					MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk
				);

			}


			public static void DisplayAlert( string text )
			{

				DisplayAlert( text, "Attention" );

			}


			public static void DisplayAlert( string text, string caption )
			{

				System.Windows.Forms.MessageBox.Show
				(
					text,
					caption,
					MessageBoxButtons.OK,
					MessageBoxIcon.Exclamation
				);

			}


		}


		/// <summary>
		/// Yes/No prompts returning the chosen DialogResult; when not given, the caption is
		/// "Confirmation", the icon Question and the default Button1.
		/// </summary>
		public class Question
		{


			public static DialogResult DisplayConfirmation( string text )
			{

				return DisplayConfirmation( text, "Confirmation" );

			}


			public static DialogResult DisplayConfirmation( string text, string caption )
			{

				return DisplayConfirmation( text, caption, MessageBoxIcon.Question );

			}


			public static DialogResult DisplayConfirmation( string text, string caption, MessageBoxDefaultButton def )
			{

				return DisplayConfirmation( text, caption, MessageBoxIcon.Question, def );

			}


			public static DialogResult DisplayConfirmation( string text, string caption, MessageBoxIcon icon )
			{

				return DisplayConfirmation( text, caption, icon, MessageBoxDefaultButton.Button1 );

			}


			public static DialogResult DisplayConfirmation( string text, string caption, MessageBoxIcon icon, MessageBoxDefaultButton def )
			{

				return System.Windows.Forms.MessageBox.Show
				(
					text,
					caption,
					MessageBoxButtons.YesNo,
					icon,
					def
				);

			}


			/// <summary>
			/// Shows a built Confirmation using its ToString text, so statements and instructions
			/// must be set before this call.
			/// </summary>
			public static DialogResult DisplayConfirmation( Confirmation cfm )
			{

				return DisplayConfirmation( cfm, "Confirmation" );

			}


			public static DialogResult DisplayConfirmation( Confirmation cfm, string caption )
			{

				return DisplayConfirmation( cfm, caption, MessageBoxIcon.Question );

			}


			public static DialogResult DisplayConfirmation( Confirmation cfm, string caption, MessageBoxIcon icon )
			{

				return System.Windows.Forms.MessageBox.Show
				(
					cfm.ToString(),
					caption,
					cfm.Buttons,
					icon,
					cfm.DefaultButton
				);

			}


			public class Confirmation
			{

				/// <summary>
				/// Output lines in insertion order; empty strings become blank lines.
				/// </summary>
				private ArrayList m_Statements = new ArrayList(); // of string

				/// <summary>
				/// A non-empty instruction adds that button's line to the "By choosing" block; a
				/// non-empty CancelInstruction also adds the Cancel button itself.
				/// </summary>
				public string YesInstruction = "";

				public string NoInstruction = "";

				public string CancelInstruction = "";


				public void AddMainStatement( string text )
				{

					AddStatement( StatementType.MainStatement, text );

				}


				public void AddYouAreAboutToStatement( string text )
				{

					AddStatement( StatementType.YouAreAboutToStatement, text );

				}


				public void AddAreYouSureStatement( string text )
				{

					AddStatement( StatementType.AreYouSureStatement, text );

				}


				public void AddWouldYouLikeToStatement( string text )
				{

					AddStatement( StatementType.WouldYouLikeStatement, text );

				}


				private StatementType m_LastStatementType = StatementType.Undefined;


				public void AddStatement( StatementType type, string text )
				{

					// A separator goes only between statements of different types, never before
					// the first one. Example: two AreYouSure statements followed by a WouldYouLike
					// statement give line, line, blank, line.
					if ( type != m_LastStatementType && m_LastStatementType != StatementType.Undefined )
					{

						//	Add a line seperator
						m_Statements.Add( "" );

					}

					m_LastStatementType = type;

					// The member's Tag is its format pattern; for example, AreYouSureStatement
					// with "delete" yields "Are you sure you want to delete?".
					object formatTag = EnumElement.ToEnumElement( type ).Tag;

					AddStatement( text, formatTag.ToString() );

				}


				public void AddStatement( string text, string format )
				{

					// text is inserted at {0}.
					string formattedText = string.Format( format, text );

					AddFormattedStatement( formattedText );

				}


				public void AddFormattedStatement( string text )
				{

					m_Statements.Add( text );

				}


				public void AddLine()
				{

					AddFormattedStatement( "" );

				}


				private bool m_YesIsDefault = true;

				private bool m_NoIsDefault = false;

				private bool m_CancelIsDefault = false;


				/// <summary>
				/// Setting one of the three default flags to true clears the other two; setting one
				/// to false leaves the others as they are, so all three can end up false.
				/// </summary>
				public bool YesIsDefault
				{

					get
					{

						return m_YesIsDefault;

					}

					set
					{
						m_YesIsDefault = value;

						if ( m_YesIsDefault )
						{

							m_NoIsDefault = false;

							m_CancelIsDefault = false;

						}
					}

				}


				public bool NoIsDefault
				{

					get
					{

						return m_NoIsDefault;

					}

					set
					{
						m_NoIsDefault = value;

						if ( m_NoIsDefault )
						{

							m_YesIsDefault = false;

							m_CancelIsDefault = false;

						}
					}

				}


				public bool CancelIsDefault
				{

					get
					{

						return m_CancelIsDefault;

					}

					set
					{
						m_CancelIsDefault = value;

						if ( m_CancelIsDefault )
						{

							m_YesIsDefault = false;

							m_NoIsDefault = false;

						}
					}

				}


				public MessageBoxButtons Buttons
				{

					get
					{

						// Cancel is offered only when it has an instruction to explain it.
						if ( CancelInstruction.Length > 0 )
						{

							return MessageBoxButtons.YesNoCancel;

						}

						return MessageBoxButtons.YesNo;

					}

				}


				public MessageBoxDefaultButton DefaultButton
				{

					get
					{

						// Flags are checked in the order Yes, No, Cancel. Cancel counts only when
						// a Cancel button exists, and with no usable flag Button1 (Yes) is the
						// default.
						if ( m_YesIsDefault )
						{

							return MessageBoxDefaultButton.Button1;

						}
						else if ( m_NoIsDefault )
						{

							return MessageBoxDefaultButton.Button2;

						}
						else if ( m_CancelIsDefault && CancelInstruction.Length > 0 )
						{

							return MessageBoxDefaultButton.Button3;

						}

						return MessageBoxDefaultButton.Button1;

					}

				}

				public enum StatementType
				{

					Undefined,

					[EnumElement.Tag( "{0}" )]
					MainStatement,

					[EnumElement.Tag( "You are about to {0}." )]
					YouAreAboutToStatement,

					[EnumElement.Tag( "Are you sure you want to {0}?" )]
					AreYouSureStatement,

					[EnumElement.Tag( "Would you like to {0}?" )]
					WouldYouLikeStatement

				}


				public override string ToString()
				{

					StringBuilder builder = new StringBuilder();

					foreach ( string statement in m_Statements )
					{

						builder.Append( statement ).Append( Environment.NewLine );

					}

					// The "By choosing" block appears only when at least one instruction is set.
					if ( YesInstruction.Length > 0 || NoInstruction.Length > 0 || CancelInstruction.Length > 0 )
					{

						builder.Append( Environment.NewLine ).Append( "By choosing" ).Append( Environment.NewLine );

						string maxInstructionLength = "";

						// Checking No, Yes, then Cancel leaves the longest label among those with
						// instructions, which every label is padded against.
						if ( NoInstruction.Length > 0 )
						{

							maxInstructionLength = "No";

						}

						if ( YesInstruction.Length > 0 )
						{

							maxInstructionLength = "Yes";

						}

						if ( CancelInstruction.Length > 0 )
						{

							maxInstructionLength = "Cancel";

						}

						string calibratedYes = CalibratePadding( maxInstructionLength, "Yes" );

						string calibratedNo = CalibratePadding( maxInstructionLength, "No" );

						string calibratedCancel = CalibratePadding( maxInstructionLength, "Cancel" );

						//	Pad cancel with a space, since its a one less character
						if ( CancelInstruction.Length > 0 )
						{

							calibratedCancel += " ";

						}

						// The same order picks the widest "  label - " prefix; its width sets the
						// indentation of continuation lines.
						string maxChoiceLineLength = "";

						if ( NoInstruction.Length > 0 )
						{

							maxChoiceLineLength = "  " + calibratedNo + " - ";

						}

						if ( YesInstruction.Length > 0 )
						{

							maxChoiceLineLength = "  " + calibratedYes + " - ";

						}

						if ( CancelInstruction.Length > 0 )
						{

							maxChoiceLineLength = "  " + calibratedCancel + " - ";

						}

						//	Calibrate the current line length
						string linePadding = CalibratePadding( maxChoiceLineLength );


						// Each instruction becomes "  label - text"; further lines of a multi-line
						// instruction are indented by linePadding so they line up after the
						// prefix.
						if ( YesInstruction.Length > 0 )
						{

							string instruction = string.Format( "  {0} - {1}", calibratedYes, AlignTo( YesInstruction, linePadding ) );

							builder.Append( instruction ).Append( Environment.NewLine );

						}

						if ( NoInstruction.Length > 0 )
						{

							string instruction = string.Format( "  {0} - {1}", calibratedNo, AlignTo( NoInstruction, linePadding ) );

							builder.Append( instruction ).Append( Environment.NewLine );

						}

						if ( CancelInstruction.Length > 0 )
						{

							string instruction = string.Format( "  {0} - {1}", calibratedCancel, AlignTo( CancelInstruction, linePadding ) );

							builder.Append( instruction ).Append( Environment.NewLine );

						}

						builder.Append( Environment.NewLine );

					}

					return builder.ToString();

				}


				private string AlignTo( string input, string linePadding )
				{

					// Splits on "\n" only and prefixes every line except the first; single-line
					// input comes back unchanged.
					string[] chops = input.Split( "\n".ToCharArray() );

					for ( int i = 1; i < chops.Length; i++ )
					{

						chops[i] = linePadding + chops[i];

					}

					return string.Join( "\n", chops );

				}


				/// <summary>
				/// Calibrate the padding based on the length of the provided base text
				/// </summary>
				private string CalibratePadding( string matchingText )
				{

					return CalibratePadding( matchingText, " " );

				}


				/// <summary>
				/// Calibrate the padding based on the length of the provided base text
				/// </summary>
				private string CalibratePadding( string matchingText, string baseText )
				{

					// Padding comes from a MessageBoxServicesImpl created and disposed on each
					// call.
					using( MessageBoxServicesImpl image = new MessageBoxServicesImpl() )
					{

						return image.CalibratePadding( matchingText, baseText );

					}

				}

			}

		}

	}

}
