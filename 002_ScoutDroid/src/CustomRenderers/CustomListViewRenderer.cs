/*
 * Android renderer for Forms ListView controls that sets the list_selector drawable as the native
 * list's selection highlight each time the element changes.
 */
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

namespace Scout.Droid.CustomRenderers
{
    public class CustomListViewRenderer : ListViewRenderer
    {
        public CustomListViewRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);

            Control.SetSelector(Resource.Drawable.list_selector);
        }
    }
}
