/*
 * ViewCell subclass with an empty constructor and no content or members.
 */
namespace _velreRia.Views.old
{
    public class SingleOptionViewCell : Xamarin.Forms.ViewCell
    {
        public SingleOptionViewCell()
        {
        }
    }
}
