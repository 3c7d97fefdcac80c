using Xamarin.Forms;

namespace NorvoRo
{
    public interface iToolBar
    {
        /// <summary>
        /// Show the form and dock it into the tool bar. ShowForm was found experimentally - everything else
        /// draws over the graph field when the thing opens
        /// </summary>
        /// <param name="mainPage">Dialog starts as a child of the Mainpage. This is a convenient 
        /// place to start a dialog</param>
        /// <param name="form">The stack layout that contains the complete dialog</param>
        /// <param name="title">Title to put at top of dialog</param>
        /// <param name="bar"></param>
        void ShowForm(MainPage mainPage, StackLayout form, Label title, AbsoluteLayout bar);

        /// <summary>
        /// Free any special resources/features that are open for the tool
        /// </summary>
        void Close();
    }
}
