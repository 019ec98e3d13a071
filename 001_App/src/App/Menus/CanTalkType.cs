namespace App.Menus
{
    /// <summary>
    /// Talk status a member declares (profile field can_talk, other_user_can_talk on a
    /// relationship); the server sends the value's name.
    /// </summary>
    public enum CanTalkType
    {
        None,
        Open,
        WrittenOnly
    }
}
