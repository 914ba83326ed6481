/*
 * Loads app.ico from the application base directory and caches it in _icon. Apply sets that icon
 * on a form; any failure leaves the form's icon as it was.
 */
namespace ZenmeDex;

public static class AppIcon
{
    private static System.Drawing.Icon? _icon;

    public static System.Drawing.Icon? Current
    {
        get
        {
            // A missing file leaves _icon null, so each later read tries the disk lookup again.
            if (_icon is not null) return _icon;
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "app.ico");
                if (!File.Exists(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                if (File.Exists(path))
                    _icon = new System.Drawing.Icon(path);
            }
            catch { }
            return _icon;
        }
    }

    public static void Apply(System.Windows.Forms.Form form)
    {
        try
        {
            var ic = Current;
            if (ic is not null) form.Icon = ic;
        }
        catch { }
    }
}
