public enum ThemeMode
{
    Light,
    Dark
}
