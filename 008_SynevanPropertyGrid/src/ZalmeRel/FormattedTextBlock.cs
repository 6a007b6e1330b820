/*
 * Renders a small markup language in a WPF TextBlock. A string set on FormattedText is turned into
 * XAML for a Paragraph, which is parsed, and the paragraph's inlines replace the block's content.
 * A leading '$' bolds everything, '[...]' gives subscript text and '{...}' top-aligned text, both
 * at font size 9, and doubling a marker writes it literally. When the generated XAML fails to
 * parse, the raw string is shown as plain Text instead. A string passed to the second constructor
 * is held until OnInitialized and only then assigned to the property.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;

namespace ZalmeRel
{
	public class FormattedTextBlock : TextBlock
	{

		#region Dependency Property FormattedText

		/// <summary>
		/// Dependency Property
		/// </summary>
		public static readonly DependencyProperty FormattedTextProperty
			= DependencyProperty.Register(
				"FormattedText",
				typeof(string),
				typeof(FormattedTextBlock),
				new UIPropertyMetadata(
					"",
					OnFormattedTextChanged
				)
			);

		/// <summary>
		/// Gets or sets the FormattedText property. This dependency property 
		/// indicates the marked-up text which is turned into the Inlines of the TextBlock.
		/// </summary>
		public string FormattedText {
			get { return GetValue( FormattedTextProperty ) as string; }
			set { SetValue( FormattedTextProperty, value ); }
		}

		#endregion

		public FormattedTextBlock()
		{
			this.InitialFormattedText = null;
		}


		private readonly string InitialFormattedText;

		public FormattedTextBlock( string formatted )
		{
			InitialFormattedText = formatted;
		}

		protected override void OnInitialized( EventArgs e )
		{
			base.OnInitialized( e );
			if( this.InitialFormattedText != null )
			{
				this.FormattedText = InitialFormattedText;
			}
		}

		/// <summary>
		/// Handles changes to the FormattedText property.
		/// </summary>
		private static void OnFormattedTextChanged(
			DependencyObject depObj,
			DependencyPropertyChangedEventArgs e )
		{
			TextBlock d = depObj as TextBlock;

			// A null value returns early and leaves the current inlines in place.
			if( d == null || !( e.NewValue is string ) )
			{
				return;
			}

			string s = e.NewValue as string;
			Paragraph p = GetFormattedParagraph( s );
			if( p != null )
			{
				InlineCollection bi = p.Inlines;
				// Snapshot into an array so the loop does not enumerate the paragraph's collection
				// while its elements are being added to another.
				var il = new Inline[ bi.Count ];
				bi.CopyTo( il, 0 );

				d.Inlines.Clear();
				foreach( var bii in il )
				{
					d.Inlines.Add( bii );
				}
			}
			else
			{
				// Unbalanced markers such as "a[b" produce invalid XAML, so the unformatted
				// string, markers included, is shown.
				d.Text = s;
			}
		}

		/// <summary>
		/// Consecutive repeats of these characters are grouped into one token, apart from ordinary
		/// text.
		/// </summary>
		private static readonly HashSet<char> SpecialChars
			= new HashSet<char>( new[] { '$', '{', '}', '[', ']' } );

		public static Paragraph GetFormattedParagraph( string text )
		{
			var chars = new List<string>();
			char lastChar = '\0';
			// The '$' is also tokenized, and a single '$' has no case in the switch below, so "$x"
			// shows a bold "x" with no dollar sign.
			bool isBold = text.StartsWith( "$" );

			var paragraphBuilder = new StringBuilder(
				"<Paragraph xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" );

			if( isBold )
			{
				paragraphBuilder.Append( "<Bold>" );
			}

			foreach( char cc in text.ToCharArray() )
			{
				if( SpecialChars.Contains( cc ) )
				{
					// Repeats of the same marker collect in one token, so "[[" becomes one token,
					// which the output loop writes as a single literal "[".
					if( cc == lastChar )
					{
						chars[ chars.Count - 1 ] += cc.ToString();
					}
					else
					{
						chars.Add( new string( cc, 1 ) );
					}
				}
				else
				{
					string s;

					if( cc == '>' )
					{
						s = "&gt;";
					}
					else if( cc == '<' )
					{
						s = "&lt;";
					}
					else if( cc == '&' )
					{
						s = "&amp;";
					}
					else
					{
						s = new string( cc, 1 );
					}

					if( SpecialChars.Contains( lastChar )
						|| chars.Count == 0 )
					{
						// Only a space that starts a new token becomes &#160;; spaces later in the
						// token are appended as they are.
						chars.Add( s == " " ? "&#160;" : s );
					}
					else
					{
						chars[ chars.Count - 1 ] += s;
					}
				}

				lastChar = cc;
			}

			bool script = false;
			foreach( string s in chars )
			{
				// For example, "H[2]O" gives the tokens H, [, 2, ], O and produces <Run>H</Run>,
				// an open subscript Run holding 2, its closing tag, and then <Run>O</Run>.
				if( SpecialChars.Contains( s[ 0 ] ) )
				{
					if( s.Length > 1 )
					{
						// Inside a script Run, which is already open, the literal is written bare.
						paragraphBuilder.AppendFormat(
							script ? "{0}" : "<Run>{0}</Run>", s[ 0 ] );
					}
					else
					{
						switch( s[ 0 ] )
						{
							case '[':
								paragraphBuilder.Append(
									"<Run BaselineAlignment='Subscript' FontSize='9'>" );
								script = true;
								break;

							case '{':
								paragraphBuilder.Append(
									"<Run BaselineAlignment='Top' FontSize='9'>" );
								script = true;
								break;

							case ']':
							case '}':
								paragraphBuilder.Append( "</Run>" );
								script = false;
								break;
						}
					}

					continue;
				}

				paragraphBuilder.Append( script
					? s
					: string.Format( "<Run>{0}</Run>", s ) );
			}

			if( isBold )
			{
				paragraphBuilder.Append( "</Bold>" );
			}

			paragraphBuilder.Append( "</Paragraph>" );

			// Any parse failure returns null, and the change handler then shows the plain text.
			try
			{
				return ( Paragraph )XamlReader.Parse(
					paragraphBuilder.ToString() );
			}
			catch
			{
				return null;
			}
		}
	}
}
