// Stand-in for the product's string table, whose strings the product hides: each GetStringN
// answers its own method name as a placeholder, no decoded or guessed text.
namespace StringTables
{
    public static class StringTable
    {
        public static string GetString4() => nameof(GetString4);

        public static string GetString5() => nameof(GetString5);

        public static string GetString7() => nameof(GetString7);

        public static string GetString8() => nameof(GetString8);
    }
}
