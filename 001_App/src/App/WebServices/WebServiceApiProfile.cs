/*
 * Saves the user profile with a POST whose JSON body holds all twelve fields.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace App.WebServices
{
    public class WebServiceApiProfile : WebServiceApiBase
    {
        public WebServiceApiProfile(
            string token,
            string pseudo,
            string birthdate,
            string firstname,
            string lastname,
            string avatar_url = null,
            string gender = null,
            string university = null,
            string formation = null,
            string hobbies = null,
            string emotion = null,
            string calendar = null,
            string canTalk = null
            ) : base(token)
        {
            _requestType  = RequestType.POST;
            URL          += "/profile";
            var dic       = new Dictionary<string, object>();
            // Every key is written even when its value is null, unlike the activation request.
            // Omitted optional arguments therefore reach the serializer as nulls rather than being
            // left out.
            dic["pseudo"] = pseudo;
            dic["birthdate"] = birthdate;
            dic["firstname"] = firstname;
            dic["lastname"] = lastname;
            dic["avatar_url"] = avatar_url;
            dic["gender"] = gender;
            dic["university"] = university;
            dic["formation"] = formation;
            dic["hobbies"] = hobbies;
            dic["emotion"] = emotion;
            dic["calendar"] = calendar;
            // The canTalk argument goes out under the snake_case key can_talk. Birthdate is passed
            // through as an already formatted string.
            dic["can_talk"] = canTalk;
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
