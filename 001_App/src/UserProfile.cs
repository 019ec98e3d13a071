using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

/// <summary>
/// Classe décrivant les données de profil d'utilisateur
/// </summary>
[Serializable]
public class UserProfile
{
    /// <summary>
    /// Clés des données de dictionnaire
    /// </summary>
    public const string KEY_PSEUDO      = "pseudo";
    public const string KEY_FIRSTNAME   = "firstname";
    public const string KEY_LASTNAME    = "lastname";
    public const string KEY_BIRTHDATE   = "birthdate";
    public const string KEY_AVATAR_URL  = "avatar_url";
    public const string KEY_GENDER      = "gender";
    public const string KEY_UNIVERSITY  = "university";
    public const string KEY_FORMATION   = "formation";
    public const string KEY_HOBBIES     = "hobbies";
    public const string KEY_EMOTION     = "emotion";
    public const string KEY_CALENDAR    = "calendar";
    public const string KEY_CAN_TALK    = "can_talk";

    // Valeurs autorisées pour le champ can_talk (gouverne la visibilité de
    // l'utilisateur dans la recherche en chat).
    public const string CAN_TALK_NONE          = "None";        // privé : invisible en chat
    /// <summary>
    /// Bio is not read in UpdateData, so it keeps whatever value was set elsewhere.
    /// </summary>
    public const string CAN_TALK_OPEN          = "Open";        // visible : voix ouverte
    public const string CAN_TALK_CLOSE         = "Close";       // visible : voix fermée
    public const string CAN_TALK_WRITTEN_ONLY  = "WrittenOnly"; // visible : écoute seulement

    /// <summary>
    /// Le pseudo
    /// </summary>
    public string Pseudo;
    /// <summary>
    /// La description
    /// </summary>
    public string Bio;
    /// <summary>
    /// Le prénom
    /// </summary>
    public string FirstName;
    /// <summary>
    /// Le nom
    /// </summary>
    public string LastName;
    /// <summary>
    /// La date de naissance
    /// </summary>
    public DateTime BirthDate;
    /// <summary>
    /// L'url de l'avatar
    /// </summary>
    public string AvatarUrl;
    /// <summary>
    /// Le genre
    /// </summary>
    public string Gender;
    /// <summary>
    /// L'université
    /// </summary>
    public string University;
    /// <summary>
    /// La formation
    /// </summary>
    public string Formation;
    /// <summary>
    /// Les passions
    /// </summary>
    public string Hobbies;
    /// <summary>
    /// Les émotions
    /// </summary>
    public string Emotions;
    /// <summary>
    /// Le calendrier "autour de soi" enregistré pour que ses amis le voit
    /// </summary>
    public string Calendar;
    /// <summary>
    /// Disponibilité à parler (None / Open / Close / WrittenOnly)
    /// </summary>
    public string CanTalk;
    
    /// <summary>
    /// L'array des émotions
    /// </summary>
    public string[] EmotionAsArray
    {
        // Emotions are stored as one string separated by ';'. For example "calm;tired" gives
        // ["calm", "tired"], and null or empty gives an empty array.
        get
        {
            if (Emotions != null && !string.IsNullOrEmpty(Emotions))
            {
                return Emotions.Split(";");
            }

            return new string[0];
        }
    }

    /// <summary>
    /// Constructeur avec données
    /// </summary>
    /// <param name="dic">Le dictionnaire source des données</param>
    public UserProfile(Dictionary<string, object> dic)
    {
        UpdateData(dic);
    }

    /// <summary>
    /// Met à jour les données avec un dictionnaire source
    /// </summary>
    /// <param name="dic">Le dictionnaire source des données</param>
    public void UpdateData(Dictionary<string, object> dic)
    {
        // A null dic leaves every field as it was. Otherwise every listed key is overwritten, and
        // a missing key becomes the DicTools default.
        if (dic == null)
        {
            return;
        }

        Pseudo = DicTools.GetValueString(dic, KEY_PSEUDO);
        FirstName = DicTools.GetValueString(dic, KEY_FIRSTNAME);
        LastName = DicTools.GetValueString(dic, KEY_LASTNAME);
        // When parsing fails, TryParse sets BirthDate to DateTime.MinValue. Parsing uses the
        // current culture.
        DateTime.TryParse(DicTools.GetValueString(dic, KEY_BIRTHDATE), out BirthDate);
        AvatarUrl = DicTools.GetValueString(dic, KEY_AVATAR_URL);
        Gender = DicTools.GetValueString(dic, KEY_GENDER);
        University = DicTools.GetValueString(dic, KEY_UNIVERSITY);
        Formation = DicTools.GetValueString(dic, KEY_FORMATION);
        Hobbies = DicTools.GetValueString(dic, KEY_HOBBIES);
        Emotions = DicTools.GetValueString(dic, KEY_EMOTION);
        Calendar = DicTools.GetValueString(dic, KEY_CALENDAR);
        CanTalk = DicTools.GetValueString(dic, KEY_CAN_TALK);
    }
}
