/*
 * Builds the main menu and its Account and Storage screens as vertical stacks of full-width
 * buttons, labels and entries, each shown through mainPage.ShowFullScreenForm. Menu buttons hand
 * off to MainPage and its GPS object, or open the two sub-forms built here. The sub-forms pass
 * FormNames.MainMenu as the last argument, where the menu itself passes FormNames.None. Account
 * changes reach the shared DeviceSettings and its file only when Save is tapped.
 */
using System;
using Xamarin.Forms;

namespace NorvoRo
{
    /// <summary>
    /// The main menu and its account and storage forms.
    /// </summary>
    public class MainMenuForm
    {
        static StackLayout newForm()
        {
            // Each call returns a fresh stack with the same spacing, padding and brown background,
            // so no two forms share controls.
            return new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 8,
                Padding = 8,
                BackgroundColor = Color.FromHex("BFA68F"),
            };
        }

        static void addButton(StackLayout form, string text, Action clicked)
        {
            var btn = new Button { Text = text, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = 10 };
            // The handler ignores the sender and event arguments and just runs the given action.
            btn.Clicked += (s, e) => clicked();
            form.Children.Add(btn);
        }

        public void ShowForm(MainPage mainPage)
        {
            var form = newForm();
            addButton(form, "Offline Maps", () => mainPage.DoMapList(FormNames.MainMenu));
            addButton(form, "GPS Setup", () => mainPage.m_gps.DoSetupForm());
            addButton(form, "Radio Detection Test", () => mainPage.m_gps.DoRd8100Test());
            addButton(form, "Account", () => showAccount(mainPage));
            addButton(form, "Storage", () => showStorage(mainPage));
            mainPage.ShowFullScreenForm("Main Menu", null, form, FormNames.None);
        }

        static Entry addEntry(StackLayout form, string label, string text)
        {
            form.Children.Add(new Label { Text = label });
            var entry = new Entry { Text = text, BackgroundColor = Color.White };
            form.Children.Add(entry);
            return entry;
        }

        /// <summary>
        /// User, password and device number, saved to device.cfg for the server jobs.
        /// </summary>
        void showAccount(MainPage mainPage)
        {
            DeviceSettings set = mainPage.m_deviceSettings;
            var form = newForm();
            Entry user = addEntry(form, "User", set.user);
            Entry pwd = addEntry(form, "Password", set.pwd);
            pwd.IsPassword = true;
            // The number is shown as text and parsed back through Tools.atoi on Save; until Save
            // is tapped, nothing typed touches the settings object or device.cfg.
            Entry did = addEntry(form, "Device Number", set.did.ToString());
            did.Keyboard = Keyboard.Numeric;
            var saved = new Label();
            addButton(form, "Save", () =>
            {
                set.user = user.Text;
                set.pwd = pwd.Text;
                set.did = Tools.atoi(did.Text);
                set.SaveToFile();
                // The label keeps saying "Saved" until the form is rebuilt, even if the fields are
                // changed again.
                saved.Text = "Saved";
            });
            form.Children.Add(saved);
            mainPage.ShowFullScreenForm("Account", null, form, FormNames.MainMenu);
        }

        /// <summary>
        /// Tile cache sizes and the app drive's space, with a delete of the tile caches.
        /// </summary>
        void showStorage(MainPage mainPage)
        {
            DriveSpace drv = DependencyService.Get<iMiscInfo>().GetInternalSpace();
            var form = newForm();
            form.Children.Add(new Label { Text = "Background tiles: " + mainPage.m_mtc.getCacheStorageSize().ToString("#,0") + " bytes" });
            form.Children.Add(new Label { Text = "Street tiles: " + mainPage.m_osm.getOsmStorageSize().ToString("#,0") + " bytes" });
            // Byte counts are divided by 1,048,576 to give MB, so 2,147,483,648 available bytes
            // shows as 2,048; "#,0" adds group separators.
            form.Children.Add(new Label { Text = "Free space: " + (drv.available / 1048576).ToString("#,0") + " of " + (drv.total / 1048576).ToString("#,0") + " MB" });
            addButton(form, "Delete cached tiles", () =>
            {
                mainPage.m_mtc.deleteCache();
                mainPage.m_osm.deleteOsmCache();
                // Calling showStorage again builds a fresh form, so the sizes shown reflect the
                // emptied caches.
                showStorage(mainPage);
            });
            mainPage.ShowFullScreenForm("Storage", null, form, FormNames.MainMenu);
        }
    }
}
