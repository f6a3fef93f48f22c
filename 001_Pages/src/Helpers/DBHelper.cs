/*
 * Keeps displays and app settings in a SQLite file in the app data folder, through the sqlite-net
 * API. The constructor opens the file and creates both tables where needed, so the other methods
 * can assume they exist. Display changes are written by replaying each display's UpdateAction.
 * Settings live in a single row that is created with defaults on first load.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Valmezo.Models;
using Xamarin.Essentials;

namespace Valmezo.Helpers
{
    public class DBHelper
    {
        private readonly SQLiteConnection db;

        public DBHelper()
        {
            db = new SQLiteConnection(Path.Combine(FileSystem.AppDataDirectory, "D6500.db3"));
            db.CreateTable<Display>();
            db.CreateTable<AppSetting>();
        }

        public List<Display> LoadDisplayTable()
        {
            return db.Table<Display>().ToList();
        }

        // applies each display's pending UpdateAction, then none is pending
        public void UpdateDisplaysTable(IEnumerable<Display> displays)
        {
            // ToList copies the sequence first, so a lazy sequence is read only once.
            foreach (var disp in displays.ToList())
            {
                switch (disp.UpdateAction)
                {
                    case EnumUpdateAction.Add:
                        db.Insert(disp);
                        break;
                    case EnumUpdateAction.Update:
                        if (db.Update(disp) == 0)   // not stored yet (its Add is still pending)
                            db.Insert(disp);
                        break;
                    case EnumUpdateAction.Delete:
                        db.Delete(disp);
                        break;
                }
                // Cleared only after the write, so a write that throws leaves this display and the
                // later ones still pending.
                disp.UpdateAction = EnumUpdateAction.None;
            }
        }

        public void TruncateTable<T>() where T : new()
        {
            // Dropping and recreating empties the table and rebuilds it from the current class
            // mapping.
            db.DropTable<T>();
            db.CreateTable<T>();
        }

        public AppSetting LoadAppSettings()
        {
            var settings = db.Table<AppSetting>().FirstOrDefault();
            if (settings == null)
            {
                // First run: follow the system theme, poll every 2 (units set by the caller), and
                // mark the setup as done.
                settings = new AppSetting { AppTheme = D6500.VM.Theme.System, DisplayPollingRate = 2, InitialAppSetupCompleted = true };
                db.Insert(settings);
            }
            return settings;
        }

        public void SaveAppSettings(AppSetting settings)
        {
            // Update changes only an existing row, so LoadAppSettings must have created the row
            // first.
            db.Update(settings);
        }
    }
}
