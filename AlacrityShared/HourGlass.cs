/*
 * Turns the application wait cursor on when an HourGlass is created and off when it is disposed,
 * so a using block shows it. It then nudges the active form with a window message so the cursor
 * changes at once.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AlacrityShared
{
	public class HourGlass : IDisposable
	{
		[DllImport( "user32.dll" )]
		static extern IntPtr SendMessage( IntPtr hWnd, int msg, IntPtr wp, IntPtr lp );
		public HourGlass()
		{
			Enabled = true;
		}
		public void Dispose()
		{
			Enabled = false;
		}
		public static bool Enabled
		{
			get { return Application.UseWaitCursor; }
			set
			{
				// Skipping an unchanged value avoids resending the message to the active form.
				if( value == Application.UseWaitCursor )
					return;

				Application.UseWaitCursor = value;
				Form f = Form.ActiveForm;
				if( f != null && f.Handle != null )
					SendMessage( f.Handle, 0x20, f.Handle, (IntPtr)1 );
			}
		}
	}
}
