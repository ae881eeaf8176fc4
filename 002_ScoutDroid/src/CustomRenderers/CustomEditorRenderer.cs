/*
 * Android renderer for Forms Editor controls that removes the native text box's background and
 * turns off its vertical scroll bar once the renderer gets its first element.
 */
using Xamarin.Forms;

using Xamarin.Forms.Platform.Android;

using ViewGroup = Android.Views.ViewGroup;
using View = Android.Views.View;

namespace Scout.Droid.CustomRenderers
{
    public class CustomEditorRenderer : EditorRenderer
    {
        public CustomEditorRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            // Styling runs only on first attachment, not when the renderer is reused for another
            // element.
            if (e.OldElement == null)
            {
                var nativeEditText = Control;
                if (nativeEditText != null)
                {
                    nativeEditText.Background = null;
                    nativeEditText.VerticalScrollBarEnabled = false;
                }
            }
        }
    }
}
