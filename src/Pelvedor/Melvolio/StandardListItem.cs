/*
 * A list item whose first row shows the given text.
 */
namespace Pelvedor.Melvolio
{
	public class StandardListItem : CustomListItem
	{
		public StandardListItem(string text)
		{
			this.Row1 = text;
		}
	}
}
