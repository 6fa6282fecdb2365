/*
 * Shows how many articles of the current shop have negative stock on a sales button, either as a
 * badge on a toolbar button or as text on a plain button. Each CountNegatif overload runs a count
 * query through SGBDM.Action, then updates the button in the completion callback. Each overload
 * has its own static busy flag, which drops new requests while one is pending and is cleared by
 * both the completion and error callbacks. InsertMessageBubble instead ties a toolbar button to
 * the custom infos posted by a plugin entry, for as long as its parent form stays open.
 */
using System;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using VegaControl;
using AvForm;
using PlugIns;
using LoadResources;
using RepGestionBase;

namespace Ventes
{
    public class INegatifPlugin : Plugin
    {
        public static int Negatif = 0;
        private static PluginEntry _NegatifEntry;
        public static PluginEntry NegatifEntry
        {
            get
            {
                if (_NegatifEntry == null)
                {
                    foreach (PluginEntry entry in PluginManager.DefaultManager.GetAllEntries())
                    {
                    }
                }
                return _NegatifEntry;
            }
        }

        protected override string GetName()
        {
            return "NegatifPuce";
        }

        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[] { };
        }

        /// <summary>
        /// Abonne le bouton de caisse aux informations publiées par l'entrée du plugin, pour afficher sa pastille.
        /// </summary>
        /// <param name="parentForm">Formulaire parent</param>
        /// <param name="cdeButton">Bouton de caisse à mettre à jour</param>
        /// <returns>Vrai si l'entrée du plugin a été trouvée</returns>
        public static bool InsertMessageBubble(VForm parentForm, VToolStripButton cdeButton)
        {
            // Without an entry there is nothing to subscribe to, and the caller gets false.
            PluginEntry negatifcal = NegatifEntry;
            if (negatifcal == null)
            {
                return false;
            }
            // A null args clears the badge; otherwise the badge shows the posted text, and
            // Invalidate forces a repaint.
            PluginEntry.CustomInfosEventHandler cde_DisplayInfo = delegate(PluginEntry pluginEntry, PluginEntry.CustomInfosEventArgs args)
            {
                cdeButton.PuceText = args == null ? "" : args.TextInfos;
                cdeButton.Invalidate();
            };
            negatifcal.CustomInfos += cde_DisplayInfo;
            // Unsubscribes when the parent form closes, so the entry's event no longer references
            // this button or updates it afterwards.
            parentForm.FormClosed += (object sender, FormClosedEventArgs e) =>
                                         {
                                             negatifcal.CustomInfos -= cde_DisplayInfo;
                                         };
            
            negatifcal.RepostCustomInfos();
            return true;
        }

        /// <summary>
        /// One busy flag per CountNegatif overload, so a toolbar count and a plain-button count can
        /// be pending at the same time without blocking each other.
        /// </summary>
        private static bool _Re1;
        private static bool _Re2;

        protected override void OnInitialization()
        {
            base.OnInitialization();
        }

        

        private static void Calcul()
        {
            try
            {
            }
            catch
            {
            }
        }
        
        public static void CountNegatif(Form Form, VToolStripButton cdeButton)
        {

            // Ignores the call while a toolbar count is pending. Because the flag is cleared on
            // both success and error, a failed query does not block later counts.
            if (_Re1)
            {
                return;
            }
            _Re1 = true;
            // Stays 0 when the profile has no shop, which clears the badge.
            long qte = 0;
            SGBDM.Action(Form,
                     (ContexteFrontEnd c) => {
                                                 // Sans magasin (profil hors magasin), pas de stock à contrôler.
                                                 if (!string.IsNullOrEmpty(c.RepNoMagasin))
                                                     qte = (long)c.SQLReader(string.Format("SELECT count(no_article) FROM article where stock < 0 and no_magasin = {0}", c.RepNoMagasin));
                                                  },
                     (Traitment t) => {
                                          if (qte == 0)
                                          {
                                              cdeButton.PuceText = "";
                                          }
                                          else
                                          {
                                              // The count is shown negated; for example, 3
                                              // articles below zero gives a badge of -3.
                                              cdeButton.PuceText = ((-qte).ToString());
                                          }
                                          cdeButton.Invalidate();
                                          _Re1 = false;
                                      },
                     (Traitment t, Exception Error) => {
                                          // Resets the busy flag even when the query fails.
                                          _Re1 = false;
                                          return false;
                                      });
        }

        public static void CountNegatif(Form Form, VButton cdeButton)
        {

            // Same guard as the toolbar overload, but with its own flag.
            if (_Re2)
            {
                return;
            }
            _Re2 = true;
            long qte = 0;
            // A profile without a shop yields 0 without running the query.
            SGBDM.Action(Form,
                     (ContexteFrontEnd c) =>
                                                  qte = string.IsNullOrEmpty(c.RepNoMagasin) ? 0 : (long)c.SQLReader(string.Format("SELECT count(no_article) FROM article where stock < 0 and no_magasin = {0}", c.RepNoMagasin)),
                     (Traitment t) =>
                                          {
                                              if (qte == 0)
                                              {
                                                  cdeButton.Text = LoadPack.StringFormat("Aucune anomalie de stock");
                                              }
                                              else
                                              {
                                                  // With 2 articles below zero, the {0} slot receives
                                                  // -2.
                                                  cdeButton.Text = LoadPack.StringFormat("Anomalie de stock : {0}", (-qte).ToString());
                                              }
                                              cdeButton.Invalidate();
                                              _Re2 = false;
                                          },
                     (Traitment t, Exception Error) =>
                                          {
                                              _Re2 = false;
                                              return false;
                                          });
        }
    }
}
