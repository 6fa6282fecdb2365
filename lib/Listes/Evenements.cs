using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Listes
{
    /// <summary>
    /// Une apparence de case : l'image (index dans SmallImageList de la liste) montrée au début de la case, et ses couleurs
    /// et police. Une case la prend par son index dans BListView.StyleCase (BListViewModule.Apparence).
    /// </summary>
    [ToolboxItem(false), DesignTimeVisible(false)]
    public class BStyle : Component
    {
        /// <summary>L'image (index dans SmallImageList de la liste) ; -1 : aucune (ou IconPackImg).</summary>
        public int ImageIndex { get; set; } = -1;
        /// <summary>L'image prise dans le paquet d'icônes quand ImageIndex est -1.</summary>
        public string IconPackImg { get; set; }
        /// <summary>La taille de l'image (elle ne dépasse pas la hauteur de la ligne).</summary>
        public int IconSize { get; set; } = 16;
        public Color ForeColor { get; set; } = Color.Empty;
        public Color BackColor { get; set; } = Color.Empty;
        public Font Font { get; set; }
        /// <summary>Le cadre de la case (vide : aucun).</summary>
        public Color CadreColor { get; set; } = Color.Empty;
        /// <summary>Couleurs et police de la case quand sa ligne est sélectionnée.</summary>
        public Color SelectForeColor { get; set; } = Color.Empty;
        public Color SelectBackColor { get; set; } = Color.Empty;
        public Font SelectFont { get; set; }

        Image _Icone;
        string _IconeNom;

        /// <summary>L'image du style pour la liste (celle de SmallImageList, ou du paquet d'icônes), ou null.</summary>
        internal Image Image(ImageList liste)
        {
            if (ImageIndex >= 0) return liste != null && ImageIndex < liste.Images.Count ? liste.Images[ImageIndex] : null;
            if (string.IsNullOrEmpty(IconPackImg)) return null;
            if (_IconeNom != IconPackImg)
            {
                _IconeNom = IconPackImg;
                try { _Icone = LoadResources.LoadPack.Images(IconPackImg, IconSize); }
                catch (System.ArgumentException) { _Icone = null; }
            }
            return _Icone;
        }
    }

    /// <summary>Les index des contrôles de saisie usuels dans BListView.ControlSaisies (BColumnHeader.TypeSaisie).</summary>
    public static class ListeTypeSaisie
    {
        /// <summary>Le premier contrôle de saisie : celui des montants dans les listes qui n'en ont qu'un.</summary>
        public const int Monetaire = 0;
    }

    /// <summary>Une demande de modification de case : la ligne, la colonne (index dans Columns), le contrôle de saisie ; Valide à false la refuse.</summary>
    public class EventArgsEdit : EventArgs
    {
        public readonly int Ligne;
        public readonly int Colonne;
        public readonly AvRControl ControlSaisie;
        public bool Valide = true;

        public EventArgsEdit(int Ligne, int Colonne, AvRControl ControlSaisie)
        {
            this.Ligne = Ligne;
            this.Colonne = Colonne;
            this.ControlSaisie = ControlSaisie;
        }
    }

    /// <summary>La liste vient d'être construite : ses lignes.</summary>
    public class EventBrowseArgs : EventArgs
    {
        public readonly BListViewItemCollection Items;

        public EventBrowseArgs(BListViewItemCollection Items)
        {
            this.Items = Items;
        }

        public int Count { get { return Items == null ? 0 : Items.Count; } }
    }

    /// <summary>
    /// Les données d'une action sur une liste (création, sélection) : les références des lignes choisies
    /// (ChampsDeSelection : object[]) et le contexte que l'écran passe à la fiche qu'elle ouvre (BrowseContext).
    /// </summary>
    public class BrowseEventDataArgs : EventArgs
    {
        public object ChampsDeSelection;
        public object BrowseContext;

        public BrowseEventDataArgs() { }

        public BrowseEventDataArgs(object ChampsDeSelection, object BrowseContext)
        {
            this.ChampsDeSelection = ChampsDeSelection;
            this.BrowseContext = BrowseContext;
        }
    }

    /// <summary>
    /// Une fiche (enregistrement) qu'une liste ou un écran ouvre : elle crée sa fenêtre, reçoit le contexte de la liste,
    /// charge l'enregistrement (référence vide : création), et dit ensuite s'il a été validé et quelle est sa référence.
    /// </summary>
    public interface IBrowseRecordFormTemplate
    {
        /// <summary>Crée la fenêtre de la fiche, qui appartient à Owner ; elle est montrée quand les données sont chargées.</summary>
        AvForm.VForm CreateRecordWindow(Form Owner);

        /// <summary>Le contexte de la liste ou de l'écran qui ouvre la fiche.</summary>
        void SetBrowseContext(object Data);

        /// <summary>Charge l'enregistrement Reference (vide : création) ; Clone : une copie à enregistrer comme nouvel enregistrement.</summary>
        void LoadData(string Reference, bool Clone);

        /// <summary>Charge l'enregistrement Reference (sa valeur ; vide ou null : création).</summary>
        void LoadData(object Reference);

        /// <summary>Vrai si la fiche a été validée (enregistrée).</summary>
        bool GetIfRecordValidated();

        /// <summary>La référence de l'enregistrement de la fiche (après une création : celle du nouvel enregistrement).</summary>
        string GetActiveReference();
    }

    /// <summary>La fenêtre qui contient une fiche.</summary>
    public interface IBrowseRecordFormTemplateContainer
    {
        IBrowseRecordFormTemplate GetContain();
    }

    /// <summary>
    /// Une information de recherche d'une liste : le champ (et sa colonne) sur lequel la liste est triée ou filtrée, et le
    /// sens de l'ordre ; la colonne montre le sens dans son en-tête.
    /// </summary>
    [ToolboxItem(false), DesignTimeVisible(false)]
    public class OInfoRecherche : Component
    {
        bool _OrdreCroissant = true;

        /// <summary>Le champ SQL de l'information.</summary>
        public string ChampSQL { get; set; } = "";

        /// <summary>Le libellé de l'information.</summary>
        public string Libelle { get; set; } = "";

        /// <summary>La colonne qui montre le sens de l'ordre.</summary>
        public BColumnHeader Colonne { get; set; }

        public bool OrdreCroissant
        {
            get { return _OrdreCroissant; }
            set
            {
                _OrdreCroissant = value;
                if (Colonne != null) Colonne.ImageIndex = value ? 0 : 1;
            }
        }

        /// <summary>La clause d'ordre : le champ et son sens.</summary>
        public string Ordre
        {
            get { return string.IsNullOrEmpty(ChampSQL) ? "" : ChampSQL + (_OrdreCroissant ? "" : " DESC"); }
        }
    }

    /// <summary>Une case à cocher compacte (sans marge), faite pour se placer dans un en-tête de colonne ou une ligne d'outils.</summary>
    public class CheckBoxList : CheckBox
    {
        public CheckBoxList()
        {
            AutoSize = false;
            Size = new Size(16, 16);
            Padding = new Padding(0);
            Margin = new Padding(0);
            CheckAlign = ContentAlignment.MiddleCenter;
            BackColor = Color.Transparent;
        }
    }
}
