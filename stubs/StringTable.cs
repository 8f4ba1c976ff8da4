// Stand-in for the program's hidden strings: it decodes nothing and returns, for every id, one
// fixed token made from the id alone ("s" + id), the same for Get and czn.
public static class StringTable
{
    public static string Get(int id) => "s" + id;

    public static string czn(int id) => Get(id);
}
