/*
 * Turns dictionary payloads into course objects. Course copies its base fields in UpdateData,
 * which the constructor calls and which can be called again to refresh an existing instance.
 * CourseWithDetails runs that base mapping first, then reads the extra subject, campus, teacher,
 * enrolment and conversation fields. CoursesListResponse reads a total and wraps each dictionary
 * entry of its item list in a CourseWithDetails. A null dictionary leaves every field at its
 * default; numeric reads pass 0 as the fallback.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Academic
{
    public class Course
    {
        public const string KEY_ID = "id";
        public const string KEY_SUBJECT_ID = "subject_id";
        public const string KEY_CODE = "code";
        public const string KEY_NAME = "name";
        public const string KEY_DESCRIPTION = "description";
        public const string KEY_RESPONSIBLE_TEACHER_ID = "responsible_teacher_id";
        public const string KEY_METADATA = "metadata";

        public int Id;
        public int SubjectId;
        public string Code;
        public string Name;
        public string Description;
        /// <summary>
        /// Nullable, so a missing teacher stays distinct from an id of 0.
        /// </summary>
        public int? ResponsibleTeacherId;
        public Dictionary<string, object> Metadata;

        public Course(Dictionary<string, object> dic)
        {
            UpdateData(dic);
        }

        public void UpdateData(Dictionary<string, object> dic)
        {
            // Null input changes nothing: a new object keeps its defaults, and a refreshed one
            // keeps its previous values.
            if (dic == null) return;
            Id = DicTools.GetValueInt32(dic, KEY_ID, 0);
            SubjectId = DicTools.GetValueInt32(dic, KEY_SUBJECT_ID, 0);
            Code = DicTools.GetValueString(dic, KEY_CODE);
            Name = DicTools.GetValueString(dic, KEY_NAME);
            Description = DicTools.GetValueString(dic, KEY_DESCRIPTION);
            // The raw value is read first so that an absent key gives null rather than 0; only a
            // present value goes through ConvertTools, with 0 as its fallback.
            object respVal = DicTools.GetValue(dic, KEY_RESPONSIBLE_TEACHER_ID);
            ResponsibleTeacherId = respVal != null ? (int?)ConvertTools.ToInt32(respVal, 0) : null;
            Metadata = DicTools.GetValueDictionary(dic, KEY_METADATA);
        }
    }

    public class CourseWithDetails : Course
    {
        public const string KEY_SUBJECT_NAME = "subject_name";
        public const string KEY_SUBJECT_CODE = "subject_code";
        public const string KEY_CAMPUS_ID = "campus_id";
        public const string KEY_CAMPUS_NAME = "campus_name";
        public const string KEY_RESPONSIBLE_TEACHER_NAME = "responsible_teacher_name";
        public const string KEY_ENROLLED_AT = "enrolled_at";
        public const string KEY_CONVERSATION_ID = "conversation_id";

        public string SubjectName;
        public string SubjectCode;
        public int CampusId;
        public string CampusName;
        public string ResponsibleTeacherName;
        public DateTime EnrolledAt;
        public int ConversationId;

        /// <summary>
        /// base(dic) runs before this body, so the base fields are already set. The null check is
        /// repeated because the base's early return does not stop this constructor.
        /// </summary>
        public CourseWithDetails(Dictionary<string, object> dic) : base(dic)
        {
            if (dic == null) return;
            SubjectName = DicTools.GetValueString(dic, KEY_SUBJECT_NAME);
            SubjectCode = DicTools.GetValueString(dic, KEY_SUBJECT_CODE);
            CampusId = DicTools.GetValueInt32(dic, KEY_CAMPUS_ID, 0);
            CampusName = DicTools.GetValueString(dic, KEY_CAMPUS_NAME);
            ResponsibleTeacherName = DicTools.GetValueString(dic, KEY_RESPONSIBLE_TEACHER_NAME);
            // When the string is missing or unparsable, TryParse returns false and sets EnrolledAt
            // to DateTime.MinValue. It parses with the current culture.
            DateTime.TryParse(DicTools.GetValueString(dic, KEY_ENROLLED_AT), out EnrolledAt);
            ConversationId = DicTools.GetValueInt32(dic, KEY_CONVERSATION_ID, 0);
        }
    }

    public class CoursesListResponse
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        /// <summary>
        /// Initialised at declaration, so Items is an empty list, never null, even when dic or the
        /// item list is null.
        /// </summary>
        public List<CourseWithDetails> Items = new List<CourseWithDetails>();
        public int Total;

        public CoursesListResponse(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            // Read straight from the payload, not computed from Items.Count, so the two can
            // differ.
            Total = DicTools.GetValueInt32(dic, KEY_TOTAL, 0);
            List<object> list = DicTools.GetValueList(dic, KEY_ITEMS);
            if (list == null) return;
            // Entries that are not string-keyed dictionaries are skipped without error, so Items
            // can be shorter than the source list.
            foreach (object item in list)
                if (item is Dictionary<string, object> d)
                    Items.Add(new CourseWithDetails(d));
        }
    }
}
