namespace ZenmeDex
{
    public static partial class SymenexLogo
    {
        // Placeholder: the logo art is not part of the source, so this is a blank 1x1 transparent PNG.
        private const string LogoBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";
    }
}
