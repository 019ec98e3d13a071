/*
 * Drives the addition of a referent through popups. OfferToAdd asks whether to add one, and on
 * confirmation a new flow instance asks which route to take. One route is a referent who already
 * has the app, handled by the relationship request menu; the other is an email invitation form.
 * The onAdded callback is stored on the instance and handed to whichever screen handles the chosen
 * route; the flow itself never invokes it. If the choice popup cannot open, the flow goes straight
 * to the email form.
 */
using App.Managers;
using App.Menus;
using App.Popups;
using ExternalTools;
using System.Collections.Generic;
using UnityEngine;

namespace App.Social
{
    // Flow d'ajout d'un référent : choix de la voie (référent ayant l'app ou
    // invitation par email).
    public class ReferentInviteFlow
    {
        // Point d'entrée : popup "Pas de référent" (Ajouter/Plus tard) puis choix de voie.
        public static void OfferToAdd(System.Action onAdded = null)
        {
            PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
            // If no popup opens, nothing is shown and onAdded is dropped.
            if (popup == null)
            {
                return;
            }

            popup.SetTitle(ExternalTools.LangManager.L.Get("PopupAlert_NoReferent_Title"));
            popup.SetBody(ExternalTools.LangManager.L.Get("PopupAlert_NoReferent_Body"));
            popup.SetButtonLabels(LocText.GetOr("PopupAlert_NoReferent_Add", "Ajouter un contact"), LocText.GetOr("Report_Later", "Plus tard"));
            // Only confirmation starts the flow; the "later" button subscribes nothing here. A
            // fresh instance is made each time, so each run keeps its own captured callback.
            popup.onValidPopup += () => new ReferentInviteFlow().Start(onAdded);
        }

        /// <summary>
        /// Set by Start before any popup opens and read by both routes.
        /// </summary>
        private System.Action _onAdded;

        //--------------------------------------------------------------------------------------------------------------------
        public void Start(System.Action onAdded)
        {
            _onAdded = onAdded;
            // The callback must be stored first, because OpenVoieChoice and its fallback both read
            // it.
            OpenVoieChoice();
        }

        //--------------------------------------------------------------------------------------------------------------------
        private void OpenVoieChoice()
        {
            PopupChoice popup = AppManager.instance.popupManager.OpenPopup<PopupChoice>(PopupManager.PopupId.Choice);
            if (popup == null)
            {
                // Falls back to the email form so that the user can still add a referent without
                // the choice popup.
                OpenInviteForm();
                return;
            }

            List<string> options = new List<string>
            {
                ExternalTools.LangManager.L.Get("MenuReferents_Invite_HasApp"),
                ExternalTools.LangManager.L.Get("MenuReferents_Invite_ByEmail"),
            };

            // The handler receives the chosen option's index: 0 selects the has-app route and any
            // other index selects email, matching the order of the options above.
            popup.Init(ExternalTools.LangManager.L.Get("MenuReferents_Invite_Title"),
                       ExternalTools.LangManager.L.Get("MenuReferents_Invite_Question"),
                       options, -1, OnInviteRouteChosen, true);
        }

        //--------------------------------------------------------------------------------------------------------------------
        private void OnInviteRouteChosen(int index, string _)
        {
            if (index == 0)
            {
                // Référent qui a l'app : demande de lien in-app.
                MenuRelationshipRequest menu = AppManager.instance.menuManager.GetMenu<MenuRelationshipRequest>(MenuId.MenuRelationshipRequest);
                // The callback is handed over before Open, so the menu already has it when it
                // opens. Unlike the popups, the menu is not null-checked.
                menu.SetReferentContext(_onAdded);
                menu.Open();
            }
            else
            {
                OpenInviteForm();
            }
        }

        //--------------------------------------------------------------------------------------------------------------------
        private void OpenInviteForm()
        {
            PopupInviteReferent popup = AppManager.instance.popupManager.OpenPopup<PopupInviteReferent>(PopupManager.PopupId.InviteReferent);
            if (popup == null)
            {
                // When the form cannot open, nothing happens and onAdded is never wired.
                return;
            }

            // Combining with += leaves the event unchanged when _onAdded is null.
            popup.onSent += _onAdded;
        }
    }
}
