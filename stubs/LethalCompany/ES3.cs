// Stand-in for the Easy Save 3 library the game saves with. Plain until the saved-perks job: nothing is kept.
public static class ES3
{
    public static void Save<T>(string key, T value, string filePath) { }

    public static T Load<T>(string key, string filePath, T defaultValue) => defaultValue;
}
