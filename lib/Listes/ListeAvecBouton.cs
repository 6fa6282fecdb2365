using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using logger;
using LoadResources;

namespace Listes
{
    /// <summary>
    /// Une liste reliée à ses boutons de fiche : Créer, Modifier, Cloner, Supprimer, Sélectionner. Créer, Modifier et Cloner
    /// ouvrent la fiche de TypeFormSaisie (« Espace.Type, Assemblage », une IBrowseRecordFormTemplate) sur la référence de
    /// la ligne sélectionnée ; à sa fermeture, si elle a été validée, la liste se régénère sur l'enregistrement.
    /// </summary>
    public class ListeAvecBouton : BListView
    {
        public delegate void PBrowseEventData(object sender, BrowseEventDataArgs e);

        Button _BCreer, _BModifier, _BClone, _BSupprimer, _BSelect;

        /// <summary>La création est demandée (bouton Créer ou AppelCreation) ; l'écran peut donner le contexte de la fiche.</summary>
        public event PBrowseEventData EventCreation;
        /// <summary>La suppression de la ligne sélectionnée est demandée (l'écran la fait).</summary>
        public event PBrowseEventData EventSuppression;
        /// <summary>La ligne sélectionnée est choisie (bouton Sélectionner).</summary>
        public event PBrowseEventData EventSelection;

        bool _Genere;

        /// <summary>La liste se génère d'elle-même la première fois qu'elle est montrée.</summary>
        public bool ActiveLecture { get; set; } = true;

        /// <summary>Vrai si la liste peut se générer seule maintenant (Browse : la base est ouverte et la requête décrite).</summary>
        protected virtual bool PeutSeGenerer { get { return true; } }

        public override void GeneListeNonThread()
        {
            _Genere = true;
            base.GeneListeNonThread();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && !_Genere && ActiveLecture && !DesignMode && IsHandleCreated && PeutSeGenerer)
                BeginInvoke((MethodInvoker)delegate { if (!_Genere) GeneListe(); });
        }

        /// <summary>Vrai une fois la liste générée.</summary>
        protected bool Genere { get { return _Genere; } set { _Genere = value; } }

        /// <summary>Le type de la fiche ouverte par Créer, Modifier, Cloner : « Espace.Type, Assemblage » ; vide : aucune.</summary>
        public string TypeFormSaisie { get; set; } = "";

        /// <summary>Les données de la dernière action (création, modification, sélection).</summary>
        [Browsable(false)]
        public BrowseEventDataArgs LastBrowseClickEvent { get; protected set; }

        public Button BCreer { get { return _BCreer; } set { Relier(ref _BCreer, value, (s, e) => AppelCreation(this)); } }
        public Button BModifier { get { return _BModifier; } set { Relier(ref _BModifier, value, (s, e) => AppelModification(false)); } }
        public Button BClone { get { return _BClone; } set { Relier(ref _BClone, value, (s, e) => AppelModification(true)); } }
        public Button BSupprimer { get { return _BSupprimer; } set { Relier(ref _BSupprimer, value, (s, e) => AppelSuppression()); } }
        public Button BSelect { get { return _BSelect; } set { Relier(ref _BSelect, value, (s, e) => AppelSelection()); } }

        readonly Dictionary<Button, EventHandler> _Abonnements = new Dictionary<Button, EventHandler>();

        void Relier(ref Button champ, Button bouton, EventHandler action)
        {
            if (champ != null && _Abonnements.ContainsKey(champ))
            {
                champ.Click -= _Abonnements[champ];
                _Abonnements.Remove(champ);
            }
            champ = bouton;
            if (bouton != null)
            {
                bouton.Click += action;
                _Abonnements[bouton] = action;
            }
            BoutonsSelonSelection();
        }

        protected override void BoutonsSelonSelection()
        {
            bool ok = SelectValide();
            if (_BModifier != null) _BModifier.Enabled = ok;
            if (_BClone != null) _BClone.Enabled = ok;
            if (_BSupprimer != null) _BSupprimer.Enabled = ok;
            if (_BSelect != null) _BSelect.Enabled = ok;
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            if (DoubleClic != null) return;
            if (_BSelect != null && _BSelect.Enabled && _BSelect.Visible) AppelSelection();
            else if (_BModifier != null && _BModifier.Enabled && _BModifier.Visible) AppelModification(false);
        }

        /// <summary>Les références des lignes choisies (la ligne sélectionnée).</summary>
        object[] Selection()
        {
            return SelectValide() ? new object[] { ChampDeReference } : new object[0];
        }

        /// <summary>Demande une création : l'événement EventCreation (Sender en est l'émetteur), puis la fiche de TypeFormSaisie.</summary>
        public void AppelCreation(object Sender)
        {
            BrowseEventDataArgs e = new BrowseEventDataArgs(new object[0], null);
            LastBrowseClickEvent = e;
            if (EventCreation != null) EventCreation(Sender, e);
            OuvrirFiche("", false, e.BrowseContext);
        }

        /// <summary>Demande la modification (ou le clonage) de la ligne sélectionnée.</summary>
        public void AppelModification(bool Clone)
        {
            if (!SelectValide()) return;
            BrowseEventDataArgs e = new BrowseEventDataArgs(Selection(), null);
            LastBrowseClickEvent = e;
            OuvrirFiche(Convert.ToString(ChampDeReference), Clone, e.BrowseContext);
        }

        /// <summary>Demande la suppression de la ligne sélectionnée, après confirmation.</summary>
        public void AppelSuppression()
        {
            if (!SelectValide()) return;
            if (MessageBox.Show(FindForm(), LoadPack.Translate("Voulez-vous supprimer l'élément sélectionné ?"), LoadPack.Translate("Suppression"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            BrowseEventDataArgs e = new BrowseEventDataArgs(Selection(), null);
            LastBrowseClickEvent = e;
            if (EventSuppression != null) EventSuppression(this, e);
            GeneListe();
        }

        /// <summary>Choisit la ligne sélectionnée : l'événement EventSelection.</summary>
        public void AppelSelection()
        {
            if (!SelectValide()) return;
            BrowseEventDataArgs e = new BrowseEventDataArgs(Selection(), null);
            LastBrowseClickEvent = e;
            if (EventSelection != null) EventSelection(this, e);
        }

        /// <summary>Le type de fiche nommé « Espace.Type, Assemblage » (cherché aussi dans les assemblages chargés), ou null.</summary>
        public static Type TypeDeFiche(string Nom)
        {
            if (string.IsNullOrEmpty(Nom)) return null;
            Type type = Type.GetType(Nom, false);
            if (type == null)
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = a.GetType(Nom.Split(',')[0].Trim(), false);
                    if (type != null) break;
                }
            return type != null && typeof(IBrowseRecordFormTemplate).IsAssignableFrom(type) ? type : null;
        }

        /// <summary>Ouvre la fiche de TypeFormSaisie sur la référence (vide : création) ; à la fermeture validée, régénère.</summary>
        protected virtual void OuvrirFiche(string Reference, bool Clone, object Contexte)
        {
            if (string.IsNullOrEmpty(TypeFormSaisie)) return;
            Type type = TypeDeFiche(TypeFormSaisie);
            if (type == null)
            {
                ULog.AppLog.Error(LoadPack.Translate("Fiche introuvable : {0}"), TypeFormSaisie);
                MessageBox.Show(FindForm(), LoadPack.StringFormat("La fiche {0} n'est pas disponible.", TypeFormSaisie), LoadPack.Translate("Stop"),
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            IBrowseRecordFormTemplate fiche = (IBrowseRecordFormTemplate)Activator.CreateInstance(type);
            AvForm.VForm fenetre = fiche.CreateRecordWindow(FindForm());
            fenetre.ApresParentReactive += delegate (object sender, EventArgs e)
            {
                if (fiche.GetIfRecordValidated())
                {
                    string reference = fiche.GetActiveReference();
                    if (!string.IsNullOrEmpty(reference)) SelectReference = reference;
                    GeneListe();
                }
            };
            if (Contexte != null) fiche.SetBrowseContext(Contexte);
            fiche.LoadData(Reference, Clone);
        }
    }
}
