/*
 * Declares a user control class whose constructor does no setup of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElveZo
{
	public partial class CommandButtons : UserControl
	{
		public CommandButtons()
		{
		}
	}
}
