/*
 * Panel whose window gets extended style 32 and whose background painting is skipped.
 */
using System.Windows.Forms;

internal class TransparentPanel : Panel
{
	protected override CreateParams CreateParams
	{
		get
		{
			CreateParams createParams = base.CreateParams;
			createParams.ExStyle |= 32;
			return createParams;
		}
	}

	protected override void OnPaintBackground(PaintEventArgs e)
	{
	}
}
