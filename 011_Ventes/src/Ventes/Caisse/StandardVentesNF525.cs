using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AvForm;
using AvTextBox;
using GestionVte.Tactile;
using LoadResources;
using RepCommon;
using VegaControl;

namespace Ventes
{
    /// <summary>
    /// La fenêtre de vente standard (NF525) : en haut le numéro de débit, le caissier et le mode d'impression ; la zone de saisie des
    /// codes ; au centre le détail et les règlements du débit, à droite le panneau d'information et les photos ; en bas le message
    /// du débit, la consigne de la phase et le total. Les touches de fonction vont au contrôleur (EventProcessCmdKey), les liens
    /// du panneau d'information aussi.
    /// </summary>
    public partial class StandardVentesNF525 : VForm, IVentesNF525
    {
        private OVentesNF525 _OVentes;
        private PhaseDeVente _Phase = PhaseDeVente.Initialisation;

        public StandardVentesNF525()
        {
            InitializeComponent();
            vComboTicket.SelectedIndex = 1;
            vInformation.LienClique += vInformation_LienClique;
            TactileBas.TouchePressee += Tactile_TouchePressee;
            TactileDroite.TouchePressee += Tactile_TouchePressee;
        }

        public event EventHandler<EventArgProcessCmdKey> EventProcessCmdKey;

        #region IVentesNF525

        public VForm GetForm() { return this; }

        public void SetOVentes(OVentesNF525 OVentes) { _OVentes = OVentes; }

        public string Titre
        {
            set
            {
                Text = LoadPack.StringFormat("Ventes : {0}", value);
                vLabelTitre.Text = value;
            }
        }

        public VTextBox ControlRecherche { get { return vTextRecherche; } }

        public string ValeurRecherche
        {
            get { return vTextRecherche.Text; }
            set { vTextRecherche.Text = value ?? ""; }
        }

        public void SelectAllRecherche()
        {
            vTextRecherche.Focus();
            vTextRecherche.SelectAll();
        }

        public VTextBox ControlNDebit { get { return vTextNDebit; } }

        /// <summary>Le code du débit s'écrit « caisse-numéro » (ProcedureFormatage.PCode) ; un nombre seul est le numéro sur la caisse du débit affiché.</summary>
        public long ValeurNDebit
        {
            get { return LireNDebit(vTextNDebit.Text, _NDebitAffiche); }
            set
            {
                _NDebitAffiche = value;
                vTextNDebit.Text = ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, value);
            }
        }
        private long _NDebitAffiche;

        /// <summary>Lit un code de débit « caisse-numéro » ou un numéro seul (sur la caisse du débit de référence) ; 0 si illisible.</summary>
        public static long LireNDebit(string Texte, long Reference)
        {
            string t = (Texte ?? "").Trim();
            if (t.Length == 0) return 0;
            int tiret = t.IndexOf('-');
            long caisse, numero;
            if (tiret > 0)
            {
                if (long.TryParse(t.Substring(0, tiret), NumberStyles.Integer, CultureInfo.InvariantCulture, out caisse)
                    && long.TryParse(t.Substring(tiret + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out numero))
                    return (numero << 14) | (caisse & 16383L);
                return 0;
            }
            if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out numero))
                return (numero << 14) | (Reference & 16383L);
            return 0;
        }

        public Button RechercheParListeDebit { get { return vButtonListeDebit; } }

        public AvRechFile ControlCaissier { get { return avRechCaissier; } }

        public string ValeurCaissier
        {
            get { return avRechCaissier.Choix ?? ""; }
            set
            {
                if (string.IsNullOrEmpty(value)) avRechCaissier.ResetObject();
                else avRechCaissier.Choix = value;
            }
        }

        public VTextBox ControlNote { get { return vTextNote; } }

        public string Note
        {
            get { return vTextNote.Text; }
            set { vTextNote.Text = value ?? ""; }
        }

        public BDetailVente ListDetvte { get { return bDetailVente; } }

        public BReglementVente ListReglement { get { return bReglementVente; } }

        /// <summary>Le total ; sur deux lignes (« Précédent rendu : » puis le montant), en plus petit pour tenir dans l'afficheur.</summary>
        public string TotalDebit
        {
            set
            {
                string texte = value ?? "";
                float taille = texte.IndexOf('\n') >= 0 ? 12F : 18F;
                if (vLabelTotal.Font.Size != taille) vLabelTotal.Font = new Font(vLabelTotal.Font.FontFamily, taille, FontStyle.Bold);
                vLabelTotal.Text = texte;
            }
        }

        /// <summary>La dernière page d'information montrée.</summary>
        public string InfoHtml
        {
            get { return vInformation.Html; }
            set { vInformation.Html = value; }
        }

        public void ChangementDePhase(PhaseDeVente Phase)
        {
            _Phase = Phase;
            switch (Phase)
            {
                case PhaseDeVente.EnAttente:
                    vLabelPhase.Text = LoadPack.Translate("Tapez le numéro du débit (Tab : nouveau débit, F3 : débits en attente)");
                    break;
                case PhaseDeVente.CodeCassier:
                    vLabelPhase.Text = LoadPack.Translate("Choisissez le caissier");
                    break;
                case PhaseDeVente.Vente:
                    vLabelPhase.Text = LoadPack.Translate("Saisissez les articles et les règlements (FT : fin de transaction)");
                    break;
                default:
                    vLabelPhase.Text = "";
                    break;
            }
            vTextNote.Enabled = Phase == PhaseDeVente.Vente;
            vComboTicket.Enabled = Phase != PhaseDeVente.Initialisation;
        }

        public PhaseDeVente Phase { get { return _Phase; } }

        public void InitNewDebit(long MaxNDebit)
        {
            ValeurNDebit = MaxNDebit;
            vTextRecherche.Text = "";
            vTextNote.Text = "";
            vInformation.Html = "";
        }

        public Diaporama Diaporama { get { return vDiaporama; } }

        public bool Photo { get { return vDiaporama != null && vDiaporama.Visible; } }

        public SplitContainer SplitContainerBas { get { return vSplitBas; } }

        public SplitContainer SplitContainerDroite { get { return vSplitDroite; } }

        public PanneauTactile TactileBas { get { return vTactileBas; } }

        public PanneauTactile TactileDroite { get { return vTactileDroite; } }

        public int Ticket { get { return vComboTicket.SelectedIndex < 0 ? 1 : vComboTicket.SelectedIndex; } }

        #endregion

        /// <summary>Les touches de la fenêtre vont d'abord au contrôleur de la vente (touches de fonction, raccourcis).</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var e = new EventArgProcessCmdKey(keyData);
            EventProcessCmdKey?.Invoke(this, e);
            if (e.Traiter) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Une touche tactile : son texte est saisi dans la recherche et validé (comme une lecture de code barres).</summary>
        private void Tactile_TouchePressee(object sender, ToucheEventArgs e)
        {
            if (_OVentes == null || _Phase != PhaseDeVente.Vente || e.Touche.Code.Length == 0) return;
            _OVentes.Add(e.Touche.Code, vTextRecherche);
        }

        /// <summary>Les liens du panneau d'information.</summary>
        private void vInformation_LienClique(object sender, LienEventArgs e)
        {
            if (_OVentes == null || string.IsNullOrEmpty(e.Href)) return;
            string href = e.Href;
            int deuxPoints = href.IndexOf(':');
            string action = deuxPoints < 0 ? href : href.Substring(0, deuxPoints);
            string valeur = deuxPoints < 0 ? "" : href.Substring(deuxPoints + 1);
            switch (action.ToLowerInvariant())
            {
                case "mailactive":
                    _OVentes.ModificationEMail();
                    break;
                case "rfactive":
                    _OVentes.RFActive();
                    break;
                case "rfdesactive":
                    _OVentes.RFDesactive();
                    break;
                case "code":
                    // Payer avec le bon ou la carte prépayée : son code est saisi comme s'il était lu.
                    if (_Phase == PhaseDeVente.Vente && valeur.Length > 0) _OVentes.Add(valeur, vTextRecherche);
                    break;
                case "rpp":
                    if (_Phase == PhaseDeVente.Vente && valeur.Length > 0) _OVentes.AddReCharge(valeur);
                    break;
                case "codecadeaux":
                    // Le cadeau est écrit en JSON encodé pour l'adresse du lien (HTMLAlerte : HttpUtility.UrlEncode).
                    if (_Phase == PhaseDeVente.Vente && valeur.Length > 0)
                        _OVentes.AddCadeaux(torbeZo.MetierCarteClient.InfoCadeaux.FromJSON(System.Net.WebUtility.UrlDecode(valeur)));
                    break;
                default:
                    // Ancre de la page (« #carte »…) : toute la page est dans le panneau, rien à faire.
                    break;
            }
        }
    }
}
