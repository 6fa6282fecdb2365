-- Tables the program's jobs need, created on a database that lacks them (ralrifen applies this file at every start).
-- InternalDatas is created by SqlConnectionsPool.AssureInternalConfigTableExists.

-- Files stored in the database in chunks (RepGestionSQL.SqlResourceStream).
CREATE TABLE IF NOT EXISTS ressource (
    no_ressource VARCHAR(64) NOT NULL PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    size BIGINT NOT NULL DEFAULT 0,
    md5 VARCHAR(32) NOT NULL DEFAULT '',
    mimetype VARCHAR(255) NOT NULL DEFAULT 'application/octet-stream',
    complete BOOLEAN NOT NULL DEFAULT FALSE,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS ressource_data (
    no_ressource VARCHAR(64) NOT NULL REFERENCES ressource(no_ressource),
    position BIGINT NOT NULL,
    size INTEGER NOT NULL,
    data BYTEA NOT NULL,
    PRIMARY KEY (no_ressource, position)
);

-- Numéros internes (no_<table>) donnés par le réplicateur local (RepGestionBase.Replication.Replicateur).
CREATE SEQUENCE IF NOT EXISTS no_interne;

-- Valeurs des paramètres des modules (TemplateObjet.ParamsControl.ParamsValues), clé en minuscules, selon la ParamLocation :
-- pour toute la base, par magasin, par profil, par profil dans un magasin.
CREATE TABLE IF NOT EXISTS params_base (
    params_key VARCHAR(255) NOT NULL PRIMARY KEY,
    params_value TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS params_magasin (
    no_magasin BIGINT NOT NULL,
    params_key VARCHAR(255) NOT NULL,
    params_value TEXT NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (no_magasin, params_key)
);
CREATE TABLE IF NOT EXISTS params_profil (
    no_profil BIGINT NOT NULL,
    params_key VARCHAR(255) NOT NULL,
    params_value TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (no_profil, params_key)
);
CREATE TABLE IF NOT EXISTS params_magasin_profil (
    no_magasin BIGINT NOT NULL,
    no_profil BIGINT NOT NULL,
    params_key VARCHAR(255) NOT NULL,
    params_value TEXT NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (no_magasin, no_profil, params_key)
);

-- Tâches planifiées que le serveur (ralrifen daemon) exécute : l'entrée (PluginCronTache) par son nom, ses arguments XML,
-- sa planification cron ("[seconde] minute heure jour mois jour-de-semaine") et le résultat de sa dernière exécution.
CREATE TABLE IF NOT EXISTS crontab (
    no_crontab BIGSERIAL PRIMARY KEY,
    nom VARCHAR(255) NOT NULL,
    arguments TEXT NOT NULL DEFAULT '',
    planification VARCHAR(100) NOT NULL,
    no_profil BIGINT,
    actif BOOLEAN NOT NULL DEFAULT TRUE,
    derniere_execution TIMESTAMP,
    derniere_erreur BOOLEAN NOT NULL DEFAULT FALSE,
    dernier_message TEXT NOT NULL DEFAULT ''
);

-- =====================================================================================================================
-- Partie 007 (gestion de stock, norteRo.*) : tables, vues et fonctions que ses tâches lisent et écrivent.
-- Conventions : numéros internes no_<table> BIGINT (donnés par le réplicateur), 16384 = l'enregistrement « aucun »,
-- quarantaine 0 actif / 1 supprimé / 2 à purger, maj = état (2 = validé), colonnes t_* tenues par des déclencheurs.
-- =====================================================================================================================

-- Les numéros internes donnés commencent au-delà des enregistrements fixes (16384 « aucun », 1949696 France…).
SELECT setval('no_interne', 1000, true) FROM no_interne WHERE last_value < 1000;

-- Division sûre : 0 quand le diviseur est nul ou NULL (prix moyens pondérés).
CREATE OR REPLACE FUNCTION sdiv(a NUMERIC, b NUMERIC) RETURNS NUMERIC AS $$
    SELECT CASE WHEN b IS NULL OR b = 0 THEN 0 ELSE COALESCE(a, 0) / b END
$$ LANGUAGE sql IMMUTABLE;

-- Date de dernière modification (t_lastmodif) : la purge (MetierSuppressionBASE) ne supprime que ce qui est en
-- quarantaine depuis plus d'un mois.
-- Les colonnes tenues par des déclencheurs (t_*, et celles nommées en argument) ne comptent pas pour une modification.
CREATE OR REPLACE FUNCTION ralrifen_t_lastmodif() RETURNS trigger AS $$
DECLARE
    n JSONB := to_jsonb(NEW);
    o JSONB := to_jsonb(OLD);
    k TEXT;
BEGIN
    FOR k IN SELECT jsonb_object_keys(n) LOOP
        IF k LIKE 't\_%' OR k = ANY (TG_ARGV) THEN
            n := n - k;
            o := o - k;
        END IF;
    END LOOP;
    IF n IS DISTINCT FROM o THEN
        NEW.t_lastmodif := now();
    END IF;
    RETURN NEW;
END
$$ LANGUAGE plpgsql;

-- ---------------------------------------------------------------------------------------------------------------------
-- Référentiel : pays, monnaies, sociétés, magasins, groupes de magasins, codes postaux
-- ---------------------------------------------------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS pays (
    no_pays BIGINT PRIMARY KEY,
    pays VARCHAR(100) NOT NULL DEFAULT '',
    province VARCHAR(100) NOT NULL DEFAULT '',
    codeiso VARCHAR(10) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS monnaies (
    no_monnaies BIGINT PRIMARY KEY,
    libelle VARCHAR(100) NOT NULL DEFAULT '',
    symbole VARCHAR(10) NOT NULL DEFAULT '',
    codeiso VARCHAR(10) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Parités datées : 1 unité de la monnaie de référence vaut « parite » unités de la monnaie (MetierMonnaiesParites).
CREATE TABLE IF NOT EXISTS parites (
    no_parites BIGINT PRIMARY KEY,
    no_monnaies BIGINT NOT NULL,
    date DATE NOT NULL DEFAULT current_date,
    parite NUMERIC(18,8) NOT NULL DEFAULT 1,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS rev_entite (
    no_rev_entite BIGINT PRIMARY KEY,
    nom VARCHAR(255) NOT NULL DEFAULT '',
    raisonsociale VARCHAR(255) NOT NULL DEFAULT '',
    code_naf VARCHAR(20) NOT NULL DEFAULT '',
    code_ape VARCHAR(20) NOT NULL DEFAULT '',
    tva_intra VARCHAR(30) NOT NULL DEFAULT '',
    siret VARCHAR(30) NOT NULL DEFAULT '',
    adresse1 VARCHAR(255) NOT NULL DEFAULT '',
    adresse2 VARCHAR(255) NOT NULL DEFAULT '',
    adresse3 VARCHAR(255) NOT NULL DEFAULT '',
    code_poste VARCHAR(20) NOT NULL DEFAULT '',
    ville VARCHAR(100) NOT NULL DEFAULT '',
    pays VARCHAR(100) NOT NULL DEFAULT '',
    no_magasin BIGINT,
    no_societe BIGINT,
    date TIMESTAMP NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS societe (
    no_societe BIGINT PRIMARY KEY,
    nom VARCHAR(255) NOT NULL DEFAULT '',
    adresse1 VARCHAR(255) NOT NULL DEFAULT '',
    adresse2 VARCHAR(255) NOT NULL DEFAULT '',
    adresse3 VARCHAR(255) NOT NULL DEFAULT '',
    code_postal VARCHAR(20) NOT NULL DEFAULT '',
    ville VARCHAR(100) NOT NULL DEFAULT '',
    no_pays BIGINT,
    tel1 VARCHAR(30) NOT NULL DEFAULT '',
    mail1 VARCHAR(255) NOT NULL DEFAULT '',
    code_naf VARCHAR(20) NOT NULL DEFAULT '',
    siret VARCHAR(30) NOT NULL DEFAULT '',
    tva_intra VARCHAR(30) NOT NULL DEFAULT '',
    no_rev_entite BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS magasin (
    no_magasin BIGINT PRIMARY KEY,
    code_magasin SMALLINT NOT NULL DEFAULT 0,
    nom VARCHAR(255) NOT NULL DEFAULT '',
    adresse1 VARCHAR(255) NOT NULL DEFAULT '',
    adresse2 VARCHAR(255) NOT NULL DEFAULT '',
    adresse3 VARCHAR(255) NOT NULL DEFAULT '',
    code_postal VARCHAR(20) NOT NULL DEFAULT '',
    ville VARCHAR(100) NOT NULL DEFAULT '',
    tel1 VARCHAR(30) NOT NULL DEFAULT '',
    tel2 VARCHAR(30) NOT NULL DEFAULT '',
    tel3 VARCHAR(30) NOT NULL DEFAULT '',
    fax VARCHAR(30) NOT NULL DEFAULT '',
    mail1 VARCHAR(255) NOT NULL DEFAULT '',
    web1 VARCHAR(255) NOT NULL DEFAULT '',
    no_pays BIGINT,
    no_monnaies BIGINT,
    no_double_monnaie BIGINT,
    no_societe BIGINT,
    code_depot BIGINT,
    exterieur BOOLEAN NOT NULL DEFAULT FALSE,
    situationgeo INTEGER NOT NULL DEFAULT 0,
    jourouverture INTEGER NOT NULL DEFAULT 0,
    taille INTEGER NOT NULL DEFAULT 0,
    attrs INTEGER NOT NULL DEFAULT 0,
    fact_lib TEXT,
    no_rev_entite BIGINT,
    t_nomsociete VARCHAR(255) NOT NULL DEFAULT '',
    t_symbole VARCHAR(10) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- t_nomsociete / t_symbole : copies du nom de la société et du symbole de la monnaie du magasin.
CREATE OR REPLACE FUNCTION ralrifen_magasin_t() RETURNS trigger AS $$
BEGIN
    NEW.t_nomsociete := COALESCE((SELECT nom FROM societe WHERE no_societe = NEW.no_societe), '');
    NEW.t_symbole := COALESCE((SELECT symbole FROM monnaies WHERE no_monnaies = NEW.no_monnaies), '');
    RETURN NEW;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS magasin_t ON magasin;
CREATE TRIGGER magasin_t BEFORE INSERT OR UPDATE OF no_societe, no_monnaies, t_nomsociete, t_symbole ON magasin
    FOR EACH ROW EXECUTE FUNCTION ralrifen_magasin_t();
CREATE OR REPLACE FUNCTION ralrifen_societe_t() RETURNS trigger AS $$
BEGIN
    UPDATE magasin SET t_nomsociete = NEW.nom WHERE no_societe = NEW.no_societe AND t_nomsociete IS DISTINCT FROM NEW.nom;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS societe_t ON societe;
CREATE TRIGGER societe_t AFTER INSERT OR UPDATE OF nom ON societe FOR EACH ROW EXECUTE FUNCTION ralrifen_societe_t();
CREATE OR REPLACE FUNCTION ralrifen_monnaies_t() RETURNS trigger AS $$
BEGIN
    UPDATE magasin SET t_symbole = NEW.symbole WHERE no_monnaies = NEW.no_monnaies AND t_symbole IS DISTINCT FROM NEW.symbole;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS monnaies_t ON monnaies;
CREATE TRIGGER monnaies_t AFTER INSERT OR UPDATE OF symbole ON monnaies FOR EACH ROW EXECUTE FUNCTION ralrifen_monnaies_t();

-- Photos (fichier dans ressource) et séquences ordonnées de photos (des déclinaisons, des logos des magasins).
CREATE TABLE IF NOT EXISTS photo (
    no_photo BIGINT PRIMARY KEY,
    md5 VARCHAR(32) NOT NULL DEFAULT '',
    size INTEGER NOT NULL DEFAULT 0,
    no_ressource VARCHAR(64),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS sequencephoto (
    no_sequencephoto BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS listesequencephoto (
    no_listesequencephoto BIGINT PRIMARY KEY,
    no_sequencephoto BIGINT NOT NULL,
    no_photo BIGINT NOT NULL,
    index INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS magasinphoto (
    no_magasinphoto BIGINT PRIMARY KEY,
    no_magasin BIGINT NOT NULL,
    type INTEGER NOT NULL DEFAULT 0,
    no_sequencephoto BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS groupe_magasins (
    no_groupe_magasins BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS magasin_groupe (
    no_groupe_magasins BIGINT NOT NULL,
    no_magasin BIGINT NOT NULL,
    PRIMARY KEY (no_groupe_magasins, no_magasin)
);
CREATE TABLE IF NOT EXISTS code_postal (
    no_code_postal BIGINT PRIMARY KEY,
    code_poste VARCHAR(20) NOT NULL DEFAULT '',
    ville VARCHAR(100) NOT NULL DEFAULT '',
    no_pays BIGINT,
    lat DOUBLE PRECISION,
    lng DOUBLE PRECISION,
    quarantaine INTEGER NOT NULL DEFAULT 0
);

-- Les magasins d'où un utilisateur peut émettre (d : débit) et où il peut recevoir (c : crédit) des marchandises :
-- les magasins actifs ; le filtre de l'utilisateur (CreateFilter) y ajoute ses restrictions.
CREATE OR REPLACE VIEW _view_magasind AS SELECT m.no_magasin AS no_magasind, m.* FROM magasin AS m WHERE m.quarantaine = 0;
CREATE OR REPLACE VIEW _view_magasinc AS SELECT m.no_magasin AS no_magasinc, m.* FROM magasin AS m WHERE m.quarantaine = 0;

-- ---------------------------------------------------------------------------------------------------------------------
-- Taxes (groupes de TVA, taxes par pays et par ordre, taux datés)
-- ---------------------------------------------------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS groupe_taxe (
    no_groupe_taxe BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    code_tva INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS taxe (
    no_taxe BIGINT PRIMARY KEY,
    no_groupe_taxe BIGINT NOT NULL,
    no_pays BIGINT NOT NULL,
    ordre INTEGER NOT NULL DEFAULT 1,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    flag INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Un taux s'applique à partir de sa date (date_debut = date) jusqu'à la veille du taux suivant de la même taxe
-- (date_fin ; 9999-12-31 pour le dernier) : le déclencheur tient date_debut / date_fin.
CREATE TABLE IF NOT EXISTS tauxtaxe (
    no_tauxtaxe BIGINT PRIMARY KEY,
    no_taxe BIGINT NOT NULL,
    taux NUMERIC(10,6) NOT NULL DEFAULT 0,
    date DATE,
    date_debut DATE NOT NULL DEFAULT '0001-01-01',
    date_fin DATE NOT NULL DEFAULT '9999-12-31',
    ptr INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE OR REPLACE FUNCTION ralrifen_tauxtaxe_periodes(taxe BIGINT) RETURNS void AS $$
    UPDATE tauxtaxe AS t SET date_debut = COALESCE(t.date, '0001-01-01'),
        date_fin = COALESCE((SELECT min(s.date) - 1 FROM tauxtaxe AS s
                             WHERE s.no_taxe = t.no_taxe AND s.quarantaine = 0 AND s.no_tauxtaxe <> t.no_tauxtaxe
                               AND COALESCE(s.date, '0001-01-01') > COALESCE(t.date, '0001-01-01')), '9999-12-31')
    WHERE t.no_taxe = taxe
$$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION ralrifen_tauxtaxe_t() RETURNS trigger AS $$
BEGIN
    IF pg_trigger_depth() > 1 THEN RETURN NULL; END IF;
    IF TG_OP <> 'INSERT' THEN PERFORM ralrifen_tauxtaxe_periodes(OLD.no_taxe); END IF;
    IF TG_OP <> 'DELETE' THEN PERFORM ralrifen_tauxtaxe_periodes(NEW.no_taxe); END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS tauxtaxe_t ON tauxtaxe;
CREATE TRIGGER tauxtaxe_t AFTER INSERT OR DELETE OR UPDATE OF date, no_taxe, quarantaine ON tauxtaxe
    FOR EACH ROW EXECUTE FUNCTION ralrifen_tauxtaxe_t();

-- ---------------------------------------------------------------------------------------------------------------------
-- Catalogue : modèles, déclinaisons (critmod), tailles, articles, codes barres, disponibilités
-- ---------------------------------------------------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS grille_taille (
    no_grille_taille BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS libtaille (
    no_libtaille BIGINT PRIMARY KEY,
    no_grille_taille BIGINT NOT NULL,
    libelle VARCHAR(100) NOT NULL DEFAULT '',
    ordre INTEGER,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS collection (
    no_collection BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS saison (
    no_saison BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS marque (
    no_marque BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- gdefectueux : que faire des articles rendus défectueux (MetierFournisseur.GDefectueux) ; franco : montant minimal de commande.
CREATE TABLE IF NOT EXISTS fournisseur (
    no_fournisseur BIGINT PRIMARY KEY,
    nom VARCHAR(255) NOT NULL DEFAULT '',
    code VARCHAR(50) NOT NULL DEFAULT '',
    franco NUMERIC(14,4) NOT NULL DEFAULT 0,
    gdefectueux INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS lienfourmarque (
    no_marque BIGINT NOT NULL,
    no_fournisseur BIGINT NOT NULL,
    PRIMARY KEY (no_marque, no_fournisseur)
);
CREATE TABLE IF NOT EXISTS theme (
    no_theme BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS thememodele (
    no_thememodele BIGINT PRIMARY KEY,
    no_theme BIGINT NOT NULL,
    no_modele BIGINT NOT NULL,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS niveau1 (no_niveau1 BIGINT PRIMARY KEY, libelle VARCHAR(255) NOT NULL DEFAULT '', quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS niveau2 (no_niveau2 BIGINT PRIMARY KEY, libelle VARCHAR(255) NOT NULL DEFAULT '', quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS niveau3 (no_niveau3 BIGINT PRIMARY KEY, libelle VARCHAR(255) NOT NULL DEFAULT '', quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS niveau4 (no_niveau4 BIGINT PRIMARY KEY, libelle VARCHAR(255) NOT NULL DEFAULT '', quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS categorie1 (no_categorie1 BIGINT PRIMARY KEY, libelle VARCHAR(255) NOT NULL DEFAULT '', quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS categorie2 (no_categorie2 BIGINT PRIMARY KEY, libelle VARCHAR(255) NOT NULL DEFAULT '', quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS categorie3 (no_categorie3 BIGINT PRIMARY KEY, libelle VARCHAR(255) NOT NULL DEFAULT '', quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS categorie4 (no_categorie4 BIGINT PRIMARY KEY, libelle VARCHAR(255) NOT NULL DEFAULT '', quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS modele (
    no_modele BIGINT PRIMARY KEY,
    code_modele VARCHAR(100) NOT NULL DEFAULT '',
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    codedouane VARCHAR(50) NOT NULL DEFAULT '',
    no_categorie1 BIGINT NOT NULL DEFAULT 16384,
    no_categorie2 BIGINT NOT NULL DEFAULT 16384,
    no_categorie3 BIGINT NOT NULL DEFAULT 16384,
    no_categorie4 BIGINT NOT NULL DEFAULT 16384,
    no_marque BIGINT NOT NULL DEFAULT 16384,
    no_pays BIGINT,
    no_sous_famille BIGINT,
    no_grille_taille BIGINT,
    no_groupe_taxe BIGINT,
    no_etiquette BIGINT,
    unite INTEGER NOT NULL DEFAULT 0,
    tailleenvente INTEGER NOT NULL DEFAULT 0,
    tailleenachat INTEGER NOT NULL DEFAULT 0,
    volume INTEGER[],
    poids INTEGER,
    encombrement INTEGER,
    ecotaxeht NUMERIC(14,4) NOT NULL DEFAULT 0,
    decalage INTEGER NOT NULL DEFAULT 0,
    flag INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS critmod (
    no_critmod BIGINT PRIMARY KEY,
    no_modele BIGINT NOT NULL,
    no_niveau1 BIGINT NOT NULL DEFAULT 16384,
    no_niveau2 BIGINT NOT NULL DEFAULT 16384,
    no_niveau3 BIGINT NOT NULL DEFAULT 16384,
    no_niveau4 BIGINT NOT NULL DEFAULT 16384,
    no_collection BIGINT NOT NULL DEFAULT 16384,
    no_saison BIGINT NOT NULL DEFAULT 16384,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    tag VARCHAR(255) NOT NULL DEFAULT '',
    pm BOOLEAN NOT NULL DEFAULT FALSE,
    vrac BOOLEAN NOT NULL DEFAULT TRUE,
    no_sequencephoto BIGINT,
    no_colisgrille BIGINT,
    premiere_date_liv DATE,
    derniere_date_liv DATE,
    t_dispo BOOLEAN NOT NULL DEFAULT FALSE,
    t_n_artenstock INTEGER NOT NULL DEFAULT 0,
    t_n_artencde INTEGER NOT NULL DEFAULT 0,
    t_n_artenalerte INTEGER NOT NULL DEFAULT 0,
    t_n_artavecstockmin INTEGER NOT NULL DEFAULT 0,
    t_updaterecherche TIMESTAMP,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Un article : une déclinaison (critmod) dans une taille (libtaille) dans un magasin, avec ses compteurs de stock.
CREATE TABLE IF NOT EXISTS article (
    no_article BIGINT PRIMARY KEY,
    no_critmod BIGINT NOT NULL,
    no_libtaille BIGINT NOT NULL,
    no_magasin BIGINT NOT NULL,
    stock INTEGER NOT NULL DEFAULT 0,
    pamp NUMERIC(14,4) NOT NULL DEFAULT 0,
    pa NUMERIC(14,4) NOT NULL DEFAULT 0,
    pa_hc NUMERIC(14,4) NOT NULL DEFAULT 0,
    paht NUMERIC(14,4) NOT NULL DEFAULT 0,
    pva NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvb NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvc NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvd NUMERIC(14,4) NOT NULL DEFAULT 0,
    pve NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvf NUMERIC(14,4) NOT NULL DEFAULT 0,
    qsm INTEGER NOT NULL DEFAULT 0,
    cde INTEGER NOT NULL DEFAULT 0,
    qcip INTEGER NOT NULL DEFAULT 0,
    qcim INTEGER NOT NULL DEFAULT 0,
    qtrarep INTEGER NOT NULL DEFAULT 0,
    qtraem INTEGER NOT NULL DEFAULT 0,
    qt_dispo INTEGER NOT NULL DEFAULT 0,
    std INTEGER NOT NULL DEFAULT 0,
    qlv INTEGER NOT NULL DEFAULT 0,
    qrc INTEGER NOT NULL DEFAULT 0,
    qrd INTEGER NOT NULL DEFAULT 0,
    qvt INTEGER NOT NULL DEFAULT 0,
    qvs INTEGER NOT NULL DEFAULT 0,
    qrev INTEGER NOT NULL DEFAULT 0,
    qloc INTEGER NOT NULL DEFAULT 0,
    qret INTEGER NOT NULL DEFAULT 0,
    canet NUMERIC(14,4) NOT NULL DEFAULT 0,
    catheo NUMERIC(14,4) NOT NULL DEFAULT 0,
    premiere_date_vte DATE,
    derniere_date_vte DATE,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS article_critmod ON article (no_critmod, no_libtaille, no_magasin);
CREATE TABLE IF NOT EXISTS code (
    no_code BIGINT PRIMARY KEY,
    code VARCHAR(100) NOT NULL,
    type INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS code_code ON code (code);
CREATE TABLE IF NOT EXISTS critcode (
    no_critcode BIGINT PRIMARY KEY,
    no_code BIGINT NOT NULL,
    no_critmod BIGINT NOT NULL,
    no_libtaille BIGINT NOT NULL,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Disponibilité par taille (MetierDisponibilite.TypeDispo ; 0 = Jamais) ; critmod.t_dispo : une taille au moins disponible.
CREATE TABLE IF NOT EXISTS dispotaille (
    no_dispotaille BIGINT PRIMARY KEY,
    no_critmod BIGINT NOT NULL,
    no_libtaille BIGINT NOT NULL,
    dispo INTEGER NOT NULL DEFAULT 0,
    dispopack INTEGER NOT NULL DEFAULT 0,
    vractaille BOOLEAN NOT NULL DEFAULT TRUE,
    date_dispo DATE,
    date_dispopack DATE,
    date_mep DATE,
    stockfourn INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE OR REPLACE FUNCTION ralrifen_dispotaille_t() RETURNS trigger AS $$
DECLARE c BIGINT;
BEGIN
    FOREACH c IN ARRAY ARRAY[CASE WHEN TG_OP <> 'INSERT' THEN OLD.no_critmod END, CASE WHEN TG_OP <> 'DELETE' THEN NEW.no_critmod END] LOOP
        IF c IS NOT NULL THEN
            UPDATE critmod SET t_dispo = EXISTS (SELECT 1 FROM dispotaille AS d WHERE d.no_critmod = c AND d.quarantaine = 0 AND GREATEST(d.dispo, d.dispopack) > 0)
            WHERE no_critmod = c;
        END IF;
    END LOOP;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS dispotaille_t ON dispotaille;
CREATE TRIGGER dispotaille_t AFTER INSERT OR UPDATE OR DELETE ON dispotaille FOR EACH ROW EXECUTE FUNCTION ralrifen_dispotaille_t();
-- Priorités de réassort enregistrées par déclinaison : codes magasins « code.code.code » (CalculPrioReapro).
CREATE TABLE IF NOT EXISTS prioreappro (
    no_critmod BIGINT PRIMARY KEY,
    code_reappro TEXT NOT NULL DEFAULT ''
);

-- ---------------------------------------------------------------------------------------------------------------------
-- Documents de stock (MetierMvt) : entête, documents par magasin, lignes par déclinaison, détails par taille
-- ---------------------------------------------------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS mvtent (
    no_mvtent BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    textinfo TEXT NOT NULL DEFAULT '',
    frais NUMERIC(14,4) NOT NULL DEFAULT 0,
    coef_pa NUMERIC(14,6) NOT NULL DEFAULT 1,
    parite NUMERIC(18,8) NOT NULL DEFAULT 1,
    multi BOOLEAN NOT NULL DEFAULT FALSE,
    tarification INTEGER NOT NULL DEFAULT 0,
    no_collection BIGINT,
    autocoef BOOLEAN NOT NULL DEFAULT FALSE,
    politiquedesaisie INTEGER NOT NULL DEFAULT 0,
    politiqueprixcession INTEGER NOT NULL DEFAULT 0,
    politiqueprixboutique INTEGER NOT NULL DEFAULT 0,
    no_fournisseur BIGINT,
    no_membre BIGINT,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS mvtmagasin (
    no_mvtmagasin BIGINT PRIMARY KEY,
    no_mvtent BIGINT NOT NULL,
    no_magasin BIGINT NOT NULL,
    no_magasinlien BIGINT,
    typeent INTEGER NOT NULL DEFAULT 0,
    soustype INTEGER NOT NULL DEFAULT 0,
    soustypeclone INTEGER,
    sens INTEGER NOT NULL DEFAULT 0,
    maj INTEGER NOT NULL DEFAULT 0,
    flag INTEGER NOT NULL DEFAULT 0,
    annulation BOOLEAN NOT NULL DEFAULT FALSE,
    anciencode VARCHAR(100) NOT NULL DEFAULT '',
    tag VARCHAR(255) NOT NULL DEFAULT '',
    action BOOLEAN NOT NULL DEFAULT FALSE,
    coef_pa NUMERIC(14,6) NOT NULL DEFAULT 1,
    code_ent BIGINT,
    no_collection BIGINT,
    datevaleur DATE,
    datevalidation DATE,
    t_dateoriginale DATE,
    t_qt_cde INTEGER NOT NULL DEFAULT 0,
    t_qt_mvtcde INTEGER NOT NULL DEFAULT 0,
    t_qt_a INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS mvtmagasin_mvtent ON mvtmagasin (no_mvtent);
CREATE TABLE IF NOT EXISTS mvtlig (
    no_mvtlig BIGINT PRIMARY KEY,
    no_mvtmagasin BIGINT NOT NULL,
    no_critmod BIGINT NOT NULL,
    code_ligne BIGINT,
    ligmulti BIGINT,
    flag INTEGER NOT NULL DEFAULT 0,
    maj INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS mvtlig_mvtmagasin ON mvtlig (no_mvtmagasin);
CREATE TABLE IF NOT EXISTS mvtdet (
    no_mvtdet BIGINT PRIMARY KEY,
    no_mvtlig BIGINT NOT NULL,
    no_article BIGINT,
    ordre INTEGER NOT NULL DEFAULT 0,
    qt_cde INTEGER NOT NULL DEFAULT 0,
    qt_mvt INTEGER NOT NULL DEFAULT 0,
    qt_mvtcde INTEGER NOT NULL DEFAULT 0,
    qt_a INTEGER NOT NULL DEFAULT 0,
    manuel INTEGER NOT NULL DEFAULT 0,
    tarification INTEGER NOT NULL DEFAULT 0,
    pcf NUMERIC(14,4),
    paht NUMERIC(14,4),
    pvht NUMERIC(14,4),
    pvttc NUMERIC(14,4),
    t_typeent INTEGER NOT NULL DEFAULT 0,
    t_sens INTEGER NOT NULL DEFAULT 0,
    t_taxe1 NUMERIC(10,6) NOT NULL DEFAULT 0,
    t_code_tva INTEGER NOT NULL DEFAULT 0,
    t_tva NUMERIC(14,4) NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS mvtdet_mvtlig ON mvtdet (no_mvtlig);
-- mvtdet.t_typeent / t_sens : type et sens du document du magasin ; t_tva : TVA unitaire, sur pvht s'il est donné (pvht × (t_taxe1 − 1)), sinon comprise dans pvttc ;
-- pvttc : sur une ligne qui n'a que pvht (émissions de transfert, ventes internes), pvht × t_taxe1, suivant pvht quand il change ;
-- t_taxe1 / t_code_tva : coefficient (1 + taux, comme detvte.taxe1) et code de TVA du modèle dans le pays du magasin à la date de valeur.
CREATE OR REPLACE FUNCTION ralrifen_mvtdet_t() RETURNS trigger AS $$
BEGIN
    SELECT mm.typeent, mm.sens INTO NEW.t_typeent, NEW.t_sens
        FROM mvtlig AS l JOIN mvtmagasin AS mm ON mm.no_mvtmagasin = l.no_mvtmagasin WHERE l.no_mvtlig = NEW.no_mvtlig;
    NEW.t_typeent := COALESCE(NEW.t_typeent, 0);
    NEW.t_sens := COALESCE(NEW.t_sens, 0);
    SELECT 1 + COALESCE(tt.taux, 0), COALESCE(g.code_tva, 0) INTO NEW.t_taxe1, NEW.t_code_tva
        FROM mvtlig AS l JOIN mvtmagasin AS mm ON mm.no_mvtmagasin = l.no_mvtmagasin
        JOIN magasin AS mag ON mag.no_magasin = mm.no_magasin
        JOIN critmod AS c ON c.no_critmod = l.no_critmod JOIN modele AS m ON m.no_modele = c.no_modele
        LEFT JOIN groupe_taxe AS g ON g.no_groupe_taxe = m.no_groupe_taxe
        LEFT JOIN taxe AS t ON t.no_groupe_taxe = m.no_groupe_taxe AND t.no_pays = mag.no_pays AND t.ordre = 1 AND t.quarantaine = 0
        LEFT JOIN tauxtaxe AS tt ON tt.no_taxe = t.no_taxe AND tt.quarantaine = 0
             AND COALESCE(mm.datevaleur, current_date) BETWEEN tt.date_debut AND tt.date_fin
        WHERE l.no_mvtlig = NEW.no_mvtlig LIMIT 1;
    NEW.t_taxe1 := COALESCE(NEW.t_taxe1, 1);
    NEW.t_code_tva := COALESCE(NEW.t_code_tva, 0);
    IF NEW.pvht IS NOT NULL AND (NEW.pvttc IS NULL OR TG_OP = 'UPDATE' AND NEW.pvht IS DISTINCT FROM OLD.pvht
                                 AND NEW.pvttc = round(OLD.pvht * OLD.t_taxe1, 4)) THEN
        NEW.pvttc := round(NEW.pvht * NEW.t_taxe1, 4);
    END IF;
    NEW.t_tva := CASE WHEN NEW.pvht IS NOT NULL THEN round(NEW.pvht * (NEW.t_taxe1 - 1), 4)
                      WHEN NEW.pvttc IS NOT NULL THEN round(NEW.pvttc - NEW.pvttc / NEW.t_taxe1, 4) ELSE 0 END;
    RETURN NEW;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS mvtdet_t ON mvtdet;
CREATE TRIGGER mvtdet_t BEFORE INSERT OR UPDATE OF no_mvtlig, pvht, pvttc, t_typeent, t_sens ON mvtdet
    FOR EACH ROW EXECUTE FUNCTION ralrifen_mvtdet_t();
UPDATE mvtdet SET pvttc = round(pvht * t_taxe1, 4) WHERE pvttc IS NULL AND pvht IS NOT NULL;
-- mvtmagasin.t_qt_cde / t_qt_mvtcde / t_qt_a : sommes des quantités de ses détails.
CREATE OR REPLACE FUNCTION ralrifen_mvtmagasin_qt(mvtmag BIGINT) RETURNS void AS $$
    UPDATE mvtmagasin AS mm SET t_qt_cde = s.cde, t_qt_mvtcde = s.mvtcde, t_qt_a = s.a
    FROM (SELECT COALESCE(SUM(d.qt_cde), 0) AS cde, COALESCE(SUM(d.qt_mvtcde), 0) AS mvtcde, COALESCE(SUM(d.qt_a), 0) AS a
          FROM mvtdet AS d JOIN mvtlig AS l ON l.no_mvtlig = d.no_mvtlig WHERE l.no_mvtmagasin = mvtmag AND d.quarantaine = 0) AS s
    WHERE mm.no_mvtmagasin = mvtmag
$$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION ralrifen_mvtdet_qt() RETURNS trigger AS $$
BEGIN
    IF TG_OP <> 'INSERT' THEN PERFORM ralrifen_mvtmagasin_qt(l.no_mvtmagasin) FROM mvtlig AS l WHERE l.no_mvtlig = OLD.no_mvtlig; END IF;
    IF TG_OP <> 'DELETE' THEN PERFORM ralrifen_mvtmagasin_qt(l.no_mvtmagasin) FROM mvtlig AS l WHERE l.no_mvtlig = NEW.no_mvtlig; END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS mvtdet_qt ON mvtdet;
CREATE TRIGGER mvtdet_qt AFTER INSERT OR DELETE OR UPDATE OF no_mvtlig, qt_cde, qt_mvtcde, qt_a, quarantaine ON mvtdet
    FOR EACH ROW EXECUTE FUNCTION ralrifen_mvtdet_qt();
-- Le stock de l'article suit la quantité mouvementée des documents : stock += t_sens * qt_mvt (une ligne nouvelle part de 0) ;
-- émission -1, réception +1, commandes / devis / tarifs / étiquettes 0.
CREATE OR REPLACE FUNCTION ralrifen_mvtdet_stock() RETURNS trigger AS $$
BEGIN
    -- Les lignes ne sont supprimées que par la purge d'un document en quarantaine (l'ORM les met en quarantaine) : sans effet sur le stock.
    IF TG_OP = 'DELETE' THEN RETURN NULL; END IF;
    IF TG_OP <> 'INSERT' AND OLD.no_article IS NOT NULL AND OLD.qt_mvt <> 0 AND OLD.t_sens <> 0 THEN
        UPDATE article SET stock = stock - OLD.t_sens * OLD.qt_mvt WHERE no_article = OLD.no_article;
    END IF;
    IF TG_OP <> 'DELETE' AND NEW.no_article IS NOT NULL AND NEW.qt_mvt <> 0 AND NEW.t_sens <> 0 THEN
        UPDATE article SET stock = stock + NEW.t_sens * NEW.qt_mvt WHERE no_article = NEW.no_article;
    END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS mvtdet_stock ON mvtdet;
CREATE TRIGGER mvtdet_stock AFTER INSERT OR DELETE OR UPDATE OF qt_mvt, no_article, t_sens ON mvtdet
    FOR EACH ROW EXECUTE FUNCTION ralrifen_mvtdet_stock();
-- Le type ou le sens d'un document change : ses détails reprennent les nouveaux.
CREATE OR REPLACE FUNCTION ralrifen_mvtmagasin_t() RETURNS trigger AS $$
BEGIN
    UPDATE mvtdet AS d SET t_typeent = NEW.typeent, t_sens = NEW.sens
    FROM mvtlig AS l WHERE l.no_mvtlig = d.no_mvtlig AND l.no_mvtmagasin = NEW.no_mvtmagasin;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS mvtmagasin_t ON mvtmagasin;
CREATE TRIGGER mvtmagasin_t AFTER UPDATE OF typeent, sens ON mvtmagasin FOR EACH ROW EXECUTE FUNCTION ralrifen_mvtmagasin_t();
-- La date de valeur d'origine d'un document (avant ses reports).
CREATE OR REPLACE FUNCTION ralrifen_mvtmagasin_dateoriginale() RETURNS trigger AS $$
BEGIN
    IF TG_OP = 'INSERT' OR OLD.t_dateoriginale IS NULL THEN NEW.t_dateoriginale := NEW.datevaleur; END IF;
    RETURN NEW;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS mvtmagasin_dateoriginale ON mvtmagasin;
CREATE TRIGGER mvtmagasin_dateoriginale BEFORE INSERT OR UPDATE OF datevaleur ON mvtmagasin
    FOR EACH ROW EXECUTE FUNCTION ralrifen_mvtmagasin_dateoriginale();
DROP TRIGGER IF EXISTS mvtent_lastmodif ON mvtent;
CREATE TRIGGER mvtent_lastmodif BEFORE UPDATE ON mvtent FOR EACH ROW EXECUTE FUNCTION ralrifen_t_lastmodif();

CREATE TABLE IF NOT EXISTS mvtcde (
    no_mvtcde BIGINT PRIMARY KEY,
    no_mvtent BIGINT NOT NULL,
    no_entcde BIGINT NOT NULL,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS mvtrec (
    no_mvtrec BIGINT PRIMARY KEY,
    no_mvtent BIGINT NOT NULL,
    no_entmvt BIGINT NOT NULL,
    no_magasin BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS mvtmagasinlien (
    no_mvtmagasinref BIGINT NOT NULL,
    no_mvtmagasinvers BIGINT NOT NULL,
    tag VARCHAR(255) NOT NULL DEFAULT '',
    CONSTRAINT mvtmagasinlien_cle UNIQUE (no_mvtmagasinref, no_mvtmagasinvers)
);
CREATE TABLE IF NOT EXISTS mvtdetdate (
    no_mvtdetdate BIGINT PRIMARY KEY,
    no_mvtdet BIGINT NOT NULL,
    qt_mvt INTEGER NOT NULL DEFAULT 0,
    qt_mvtcde INTEGER NOT NULL DEFAULT 0,
    datevaleur DATE
);

-- Saisies par codes barres (transferts, réceptions, prix, mouvements).
CREATE TABLE IF NOT EXISTS enttrabar (
    no_enttrabar BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    no_collection BIGINT,
    soustype INTEGER NOT NULL DEFAULT 0,
    date DATE,
    coef_pa NUMERIC(14,6) NOT NULL DEFAULT 1,
    maj INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS tracode (
    no_tracode BIGINT PRIMARY KEY,
    no_enttrabar BIGINT NOT NULL,
    code VARCHAR(100) NOT NULL DEFAULT '',
    qte_d INTEGER NOT NULL DEFAULT 0,
    qte_m INTEGER NOT NULL DEFAULT 0,
    no_magasin BIGINT,
    no_magasinlien BIGINT,
    maj INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS tralienbar (
    no_enttrabar BIGINT NOT NULL,
    no_mvtmagasin BIGINT NOT NULL
);
CREATE TABLE IF NOT EXISTS entmvtbar (
    no_entmvtbar BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    no_magasin BIGINT,
    date DATE,
    maj INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS entprixbar (LIKE entmvtbar INCLUDING DEFAULTS);
CREATE TABLE IF NOT EXISTS entrecbar (LIKE entmvtbar INCLUDING DEFAULTS);
DO $$ BEGIN
    ALTER TABLE entprixbar RENAME COLUMN no_entmvtbar TO no_entprixbar;
EXCEPTION WHEN undefined_column THEN NULL; END $$;
DO $$ BEGIN
    ALTER TABLE entrecbar RENAME COLUMN no_entmvtbar TO no_entrecbar;
EXCEPTION WHEN undefined_column THEN NULL; END $$;
CREATE TABLE IF NOT EXISTS entech (
    no_entech BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    no_magasin BIGINT,
    date DATE,
    maj INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);

-- Réceptions fournisseurs et ajustements (entmvt / ligmvt / detmvt), commandes fournisseurs (entcde / ligcde / detcde).
CREATE TABLE IF NOT EXISTS entmvt (
    no_entmvt BIGINT PRIMARY KEY,
    no_magasin BIGINT NOT NULL,
    no_fournisseur BIGINT,
    no_collection BIGINT,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    date_ent DATE,
    flag_type INTEGER NOT NULL DEFAULT 0,
    maj INTEGER NOT NULL DEFAULT 0,
    code_ent BIGINT,
    entmulti BIGINT,
    frais NUMERIC(14,4) NOT NULL DEFAULT 0,
    multi BOOLEAN NOT NULL DEFAULT FALSE,
    parite NUMERIC(18,8) NOT NULL DEFAULT 1,
    coef_pa NUMERIC(14,6) NOT NULL DEFAULT 1,
    flag INTEGER NOT NULL DEFAULT 0,
    flag2 INTEGER NOT NULL DEFAULT 0,
    annulation BOOLEAN NOT NULL DEFAULT FALSE,
    compta BOOLEAN NOT NULL DEFAULT FALSE,
    action BOOLEAN NOT NULL DEFAULT FALSE,
    tag VARCHAR(255) NOT NULL DEFAULT '',
    qt_liv INTEGER NOT NULL DEFAULT 0,
    pa NUMERIC(14,4) NOT NULL DEFAULT 0,
    pv NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvht NUMERIC(14,4) NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS ligmvt (
    no_ligmvt BIGINT PRIMARY KEY,
    no_entmvt BIGINT NOT NULL,
    no_critmod BIGINT NOT NULL,
    no_ligcde BIGINT,
    code_ligne BIGINT,
    ligmulti BIGINT,
    flag INTEGER NOT NULL DEFAULT 0,
    pm BOOLEAN NOT NULL DEFAULT FALSE,
    qt_liv INTEGER NOT NULL DEFAULT 0,
    pa NUMERIC(14,4) NOT NULL DEFAULT 0,
    pv NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvht NUMERIC(14,4) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS detmvt (
    no_detmvt BIGINT PRIMARY KEY,
    no_ligmvt BIGINT NOT NULL,
    no_article BIGINT,
    no_detcde BIGINT,
    no_libtaille BIGINT,
    qt_liv INTEGER NOT NULL DEFAULT 0,
    pa_hc NUMERIC(14,4) NOT NULL DEFAULT 0,
    pa NUMERIC(14,4) NOT NULL DEFAULT 0,
    pv NUMERIC(14,4) NOT NULL DEFAULT 0,
    taxe1 NUMERIC(10,6) NOT NULL DEFAULT 1,
    taxe2 NUMERIC(10,6) NOT NULL DEFAULT 1,
    flag_type INTEGER NOT NULL DEFAULT 0,
    qt_lcde INTEGER NOT NULL DEFAULT 0,
    pa_hc2 NUMERIC(14,4) NOT NULL DEFAULT 0,
    pa2 NUMERIC(14,4) NOT NULL DEFAULT 0,
    qtegratuite INTEGER NOT NULL DEFAULT 0,
    metriqueqte INTEGER NOT NULL DEFAULT 1,
    metriquepv INTEGER NOT NULL DEFAULT 1
);
-- Totaux d'une réception (ligmvt, entmvt : qt_liv, pa, pv, pvht) et type de l'entête recopié dans ses détails (flag_type).
CREATE OR REPLACE FUNCTION ralrifen_entmvt_totaux(ent BIGINT) RETURNS void AS $$
    UPDATE ligmvt AS l SET qt_liv = s.q, pa = s.pa, pv = s.pv, pvht = s.pvht
    FROM (SELECT d.no_ligmvt, COALESCE(SUM(d.qt_liv), 0) AS q, COALESCE(SUM(d.qt_liv * d.pa), 0) AS pa,
                 COALESCE(SUM(d.qt_liv * d.pv), 0) AS pv, COALESCE(SUM(d.qt_liv * sdiv(d.pv, d.taxe1)), 0) AS pvht
          FROM detmvt AS d JOIN ligmvt AS l2 ON l2.no_ligmvt = d.no_ligmvt WHERE l2.no_entmvt = ent GROUP BY d.no_ligmvt) AS s
    WHERE l.no_ligmvt = s.no_ligmvt;
    UPDATE entmvt AS e SET qt_liv = s.q, pa = s.pa, pv = s.pv, pvht = s.pvht
    FROM (SELECT COALESCE(SUM(qt_liv), 0) AS q, COALESCE(SUM(pa), 0) AS pa, COALESCE(SUM(pv), 0) AS pv, COALESCE(SUM(pvht), 0) AS pvht
          FROM ligmvt WHERE no_entmvt = ent) AS s
    WHERE e.no_entmvt = ent;
$$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION ralrifen_detmvt_t() RETURNS trigger AS $$
BEGIN
    IF TG_WHEN = 'BEFORE' THEN
        NEW.flag_type := COALESCE((SELECT e.flag_type FROM ligmvt AS l JOIN entmvt AS e ON e.no_entmvt = l.no_entmvt WHERE l.no_ligmvt = NEW.no_ligmvt), 0);
        RETURN NEW;
    END IF;
    IF TG_OP <> 'INSERT' THEN PERFORM ralrifen_entmvt_totaux(l.no_entmvt) FROM ligmvt AS l WHERE l.no_ligmvt = OLD.no_ligmvt; END IF;
    IF TG_OP <> 'DELETE' THEN PERFORM ralrifen_entmvt_totaux(l.no_entmvt) FROM ligmvt AS l WHERE l.no_ligmvt = NEW.no_ligmvt; END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS detmvt_flag_type ON detmvt;
CREATE TRIGGER detmvt_flag_type BEFORE INSERT OR UPDATE OF no_ligmvt ON detmvt FOR EACH ROW EXECUTE FUNCTION ralrifen_detmvt_t();
DROP TRIGGER IF EXISTS detmvt_totaux ON detmvt;
CREATE TRIGGER detmvt_totaux AFTER INSERT OR DELETE OR UPDATE OF no_ligmvt, qt_liv, pa, pv, taxe1 ON detmvt
    FOR EACH ROW EXECUTE FUNCTION ralrifen_detmvt_t();
-- Le stock de l'article suit les quantités livrées des réceptions et ajustements (detmvt.qt_liv, signée : un ajustement sortant
-- ou un retour fournisseur est négatif), comme _view_histo_mvt le suppose. Les lignes emportées par la suppression de leur
-- entête (purge d'un document en quarantaine) ne changent pas le stock.
CREATE OR REPLACE FUNCTION ralrifen_detmvt_stock() RETURNS trigger AS $$
BEGIN
    IF TG_OP = 'DELETE' AND pg_trigger_depth() > 1 THEN RETURN NULL; END IF;
    IF TG_OP <> 'INSERT' AND OLD.no_article IS NOT NULL AND OLD.qt_liv <> 0 AND OLD.flag_type < 256 THEN
        UPDATE article SET stock = stock - OLD.qt_liv WHERE no_article = OLD.no_article;
    END IF;
    -- (un changement de prix, flag_type 0x100 et plus, porte le stock revalorisé : il ne le change pas)
    IF TG_OP <> 'DELETE' AND NEW.no_article IS NOT NULL AND NEW.qt_liv <> 0 AND NEW.flag_type < 256 THEN
        UPDATE article SET stock = stock + NEW.qt_liv WHERE no_article = NEW.no_article;
    END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS detmvt_stock ON detmvt;
CREATE TRIGGER detmvt_stock AFTER INSERT OR DELETE OR UPDATE OF qt_liv, no_article ON detmvt FOR EACH ROW EXECUTE FUNCTION ralrifen_detmvt_stock();
CREATE OR REPLACE FUNCTION ralrifen_entmvt_flag_type() RETURNS trigger AS $$
BEGIN
    UPDATE detmvt AS d SET flag_type = NEW.flag_type FROM ligmvt AS l WHERE l.no_ligmvt = d.no_ligmvt AND l.no_entmvt = NEW.no_entmvt;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS entmvt_flag_type ON entmvt;
CREATE TRIGGER entmvt_flag_type AFTER UPDATE OF flag_type ON entmvt FOR EACH ROW EXECUTE FUNCTION ralrifen_entmvt_flag_type();

CREATE TABLE IF NOT EXISTS entcde (
    no_entcde BIGINT PRIMARY KEY,
    no_fournisseur BIGINT,
    no_magasin BIGINT NOT NULL,
    no_collection BIGINT,
    date_ent DATE,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    coef_pa NUMERIC(14,6) NOT NULL DEFAULT 1,
    maj INTEGER NOT NULL DEFAULT 0,
    flag_type INTEGER NOT NULL DEFAULT 0,
    code_ent BIGINT,
    entmulti BIGINT,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS ligcde (
    no_ligcde BIGINT PRIMARY KEY,
    no_entcde BIGINT NOT NULL,
    no_critmod BIGINT NOT NULL,
    date_liv DATE,
    code_ligne BIGINT,
    ligmulti BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS detcde (
    no_detcde BIGINT PRIMARY KEY,
    no_ligcde BIGINT NOT NULL,
    no_article BIGINT,
    qt_cde INTEGER NOT NULL DEFAULT 0,
    qt_liv INTEGER NOT NULL DEFAULT 0,
    qt_ann INTEGER NOT NULL DEFAULT 0,
    pa NUMERIC(14,4) NOT NULL DEFAULT 0,
    pa_hc NUMERIC(14,4) NOT NULL DEFAULT 0,
    pv NUMERIC(14,4) NOT NULL DEFAULT 0,
    taxe1 NUMERIC(10,6) NOT NULL DEFAULT 1,
    taxe2 NUMERIC(10,6) NOT NULL DEFAULT 1,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- article.cde : ce qui est commandé aux fournisseurs et ni livré ni annulé (qt_cde - qt_liv - qt_ann) sur les commandes validées
-- (maj 2) actives ; le réapprovisionnement le déduit de ce qu'il reste à commander. Tenu à chaque changement des lignes ou de l'état.
CREATE OR REPLACE FUNCTION ralrifen_article_cde(art BIGINT) RETURNS void AS $$
    UPDATE article SET cde = COALESCE((SELECT SUM(GREATEST(d.qt_cde - d.qt_liv - d.qt_ann, 0)) FROM detcde AS d
        JOIN ligcde AS l ON l.no_ligcde = d.no_ligcde JOIN entcde AS e ON e.no_entcde = l.no_entcde
        WHERE d.no_article = art AND d.quarantaine = 0 AND l.quarantaine = 0 AND e.quarantaine = 0 AND e.maj = 2), 0)
    WHERE no_article = art;
$$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION ralrifen_detcde_cde() RETURNS trigger AS $$
BEGIN
    IF TG_OP <> 'INSERT' AND OLD.no_article IS NOT NULL THEN PERFORM ralrifen_article_cde(OLD.no_article); END IF;
    IF TG_OP <> 'DELETE' AND NEW.no_article IS NOT NULL THEN PERFORM ralrifen_article_cde(NEW.no_article); END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS detcde_cde ON detcde;
CREATE TRIGGER detcde_cde AFTER INSERT OR DELETE OR UPDATE OF no_ligcde, no_article, qt_cde, qt_liv, qt_ann, quarantaine ON detcde
    FOR EACH ROW EXECUTE FUNCTION ralrifen_detcde_cde();
CREATE OR REPLACE FUNCTION ralrifen_entcde_cde() RETURNS trigger AS $$
BEGIN
    PERFORM ralrifen_article_cde(d.no_article) FROM detcde AS d JOIN ligcde AS l ON l.no_ligcde = d.no_ligcde
        WHERE l.no_entcde = NEW.no_entcde AND d.no_article IS NOT NULL;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS entcde_cde ON entcde;
CREATE TRIGGER entcde_cde AFTER UPDATE OF maj, quarantaine ON entcde FOR EACH ROW EXECUTE FUNCTION ralrifen_entcde_cde();

-- ---------------------------------------------------------------------------------------------------------------------
-- Clients, ventes en caisse, factures
-- ---------------------------------------------------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS adresses (
    no_adresses BIGINT PRIMARY KEY,
    raisonsociale VARCHAR(255) NOT NULL DEFAULT '',
    adresse1 VARCHAR(255) NOT NULL DEFAULT '',
    adresse2 VARCHAR(255) NOT NULL DEFAULT '',
    adresse3 VARCHAR(255) NOT NULL DEFAULT '',
    code_postal VARCHAR(20) NOT NULL DEFAULT '',
    ville VARCHAR(100) NOT NULL DEFAULT '',
    no_pays BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS familleclient (
    no_familleclient BIGINT PRIMARY KEY,
    no_adresses BIGINT,
    flag INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS membre (
    no_membre BIGINT PRIMARY KEY,
    no_familleclient BIGINT,
    chef BOOLEAN NOT NULL DEFAULT FALSE,
    civilite VARCHAR(20) NOT NULL DEFAULT '',
    nom VARCHAR(255) NOT NULL DEFAULT '',
    prenom VARCHAR(255) NOT NULL DEFAULT '',
    mail VARCHAR(255) NOT NULL DEFAULT '',
    tel VARCHAR(30) NOT NULL DEFAULT '',
    no_magasin BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- ---------------------------------------------------------------------------------------------------------------------
-- Ventes en caisse (module ralrifen_Ventes : MetierJourneeVente, MetierDebit, cartes, bons, NF525). Un ticket (débit) est une
-- ligne de ligvte dans la journée de ventes (entvte) d'un magasin, d'une date et d'une caisse ; ses articles sont dans detvte,
-- ses règlements dans modreg. Les colonnes ajoutées après la création d'une table le sont aussi par ALTER … ADD COLUMN IF NOT
-- EXISTS, pour les bases créées avant.
-- ---------------------------------------------------------------------------------------------------------------------
-- Client d'une vente : la carte (de fidélité) d'un membre, de son type (typecarte : action, options, magasins où elle vaut).
CREATE TABLE IF NOT EXISTS typecarte (
    no_typecarte BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    actioncarte INTEGER NOT NULL DEFAULT 0,          -- RepCommon.TypeCarte
    optionfidelite INTEGER NOT NULL DEFAULT 0,       -- RepCommon.TDeclancheur (bits)
    p100 NUMERIC(10,4) NOT NULL DEFAULT 0,           -- remise (%) des cartes de remise
    point_par_euro NUMERIC(10,4) NOT NULL DEFAULT 1, -- points gagnés par unité de monnaie
    min_point INTEGER NOT NULL DEFAULT 0,            -- seuil de points d'un cadeau
    montant_cadeau NUMERIC(14,4) NOT NULL DEFAULT 0, -- valeur du bon cadeau au seuil
    duree_validite INTEGER NOT NULL DEFAULT 0,       -- mois de validité d'une carte émise (0 : sans fin)
    magasins TEXT NOT NULL DEFAULT '',               -- numéros des magasins où la carte vaut, séparés par des virgules ('' : tous)
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS carte (
    no_carte BIGINT PRIMARY KEY,
    code VARCHAR(100) NOT NULL DEFAULT '',
    no_membre BIGINT,
    points INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
ALTER TABLE carte ADD COLUMN IF NOT EXISTS no_typecarte BIGINT;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS date_emit DATE;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS date_validite DATE;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS date_passage DATE;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS n_passage INTEGER NOT NULL DEFAULT 0;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS total_passage INTEGER NOT NULL DEFAULT 0;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS n_article INTEGER NOT NULL DEFAULT 0;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS total_article INTEGER NOT NULL DEFAULT 0;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS vente NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS total_vente NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS montant_cadeaux NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE carte ADD COLUMN IF NOT EXISTS premise NUMERIC(10,4) NOT NULL DEFAULT 0;
CREATE INDEX IF NOT EXISTS carte_code ON carte (code);
CREATE INDEX IF NOT EXISTS carte_membre ON carte (no_membre);
-- Fiche du client (membre, famille, adresse) : ce que montre la caisse.
ALTER TABLE membre ADD COLUMN IF NOT EXISTS ident VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE membre ADD COLUMN IF NOT EXISTS sexe INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS tel2 VARCHAR(30) NOT NULL DEFAULT '';
ALTER TABLE membre ADD COLUMN IF NOT EXISTS jj1 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS mm1 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS aa1 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS jj2 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS mm2 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS aa2 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS jj3 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS mm3 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS aa3 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS crit1 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS crit2 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS crit3 INTEGER NOT NULL DEFAULT 0;
ALTER TABLE membre ADD COLUMN IF NOT EXISTS memo TEXT NOT NULL DEFAULT '';
ALTER TABLE membre ADD COLUMN IF NOT EXISTS mailticket BOOLEAN NOT NULL DEFAULT FALSE; -- ticket envoyé par courriel
ALTER TABLE membre ADD COLUMN IF NOT EXISTS date_creation DATE;
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS province VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS tel1 VARCHAR(30) NOT NULL DEFAULT '';
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS fax VARCHAR(30) NOT NULL DEFAULT '';
-- Vendeurs et caissiers.
CREATE TABLE IF NOT EXISTS vendeur (
    no_vendeur BIGINT PRIMARY KEY,
    code_vendeur INTEGER NOT NULL DEFAULT 0,
    nom VARCHAR(255) NOT NULL DEFAULT '',
    prenom VARCHAR(255) NOT NULL DEFAULT '',
    no_magasin BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Rayons, familles, sous-familles (vente sans article : la sous-famille donne le libellé et la taxe).
CREATE TABLE IF NOT EXISTS rayon (
    no_rayon BIGINT PRIMARY KEY,
    code_rfs VARCHAR(20) NOT NULL DEFAULT '',
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS famille (
    no_famille BIGINT PRIMARY KEY,
    no_rayon BIGINT,
    code_rfs VARCHAR(20) NOT NULL DEFAULT '',
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS sous_famille (
    no_sous_famille BIGINT PRIMARY KEY,
    no_famille BIGINT,
    code_rfs VARCHAR(20) NOT NULL DEFAULT '',
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    no_groupe_taxe BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Journée de ventes d'un magasin, d'une date et d'une caisse. findejournee : fin de journée faite (la caisse n'y vend plus) ;
-- cloture : archivée avec la clôture NF525 de son mois. nur : le nœud (poste) qui l'a créée.
CREATE TABLE IF NOT EXISTS entvte (
    no_entvte BIGINT PRIMARY KEY,
    no_magasin BIGINT NOT NULL,
    date_vte DATE,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS caisse SMALLINT NOT NULL DEFAULT 1;
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS libelle VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS objectif NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS findejournee BOOLEAN NOT NULL DEFAULT FALSE;
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS cloture BOOLEAN NOT NULL DEFAULT FALSE;
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS date_findejournee TIMESTAMP;
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS date_creation TIMESTAMP;
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS no_profil BIGINT;
ALTER TABLE entvte ADD COLUMN IF NOT EXISTS nur INTEGER;
CREATE UNIQUE INDEX IF NOT EXISTS entvte_journee ON entvte (no_magasin, date_vte, caisse) WHERE quarantaine = 0;
-- Un débit (ticket). n_debit : (numéro du débit dans la journée << 14) | caisse. flag : 1 en attente, 2 correction, 4 vente internet ;
-- typevente : 1 vente extérieure. annulation : ticket annulé ; no_ligvteann : le ticket qu'il annule ; no_ligvtemodif : le ticket
-- qu'il remplace (annulé puis modifié). passage : 1 client compté, -1 son annulation, 0 hors vente. pvtttc/pvtht/montantpartaux :
-- totaux signés ; signature : « O|N \t précédente \t signature » (chaîne NF525 « ligvte:<NUR> »).
CREATE TABLE IF NOT EXISTS ligvte (
    no_ligvte BIGINT PRIMARY KEY,
    no_entvte BIGINT NOT NULL,
    no_carte BIGINT,
    annulation BOOLEAN NOT NULL DEFAULT FALSE,
    no_ligvteann BIGINT,
    flag BIGINT NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS n_debit BIGINT NOT NULL DEFAULT 0;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS no_ligvtemodif BIGINT;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS typevente INTEGER NOT NULL DEFAULT 0;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS no_vendeur BIGINT;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS no_caissier BIGINT;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS code_vendeur INTEGER NOT NULL DEFAULT 0;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS nom_vendeur VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS prenom_vendeur VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS no_membre BIGINT;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS libelle TEXT NOT NULL DEFAULT '';
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS tag VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS code_postal VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS date DATE;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS heure TIMESTAMP;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS passage INTEGER NOT NULL DEFAULT 0;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS no_monnaies BIGINT;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS symbole VARCHAR(10) NOT NULL DEFAULT '';
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS pvtttc NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS pvtht NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS montantpartaux TEXT NOT NULL DEFAULT '';
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS n_ligne INTEGER NOT NULL DEFAULT 0;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS rfactive BOOLEAN NOT NULL DEFAULT TRUE;  -- remise de la carte de fidélité appliquée
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS mailticket BOOLEAN NOT NULL DEFAULT FALSE;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS no_profil BIGINT;
ALTER TABLE ligvte ADD COLUMN IF NOT EXISTS signature TEXT;
CREATE INDEX IF NOT EXISTS ligvte_entvte ON ligvte (no_entvte);
CREATE INDEX IF NOT EXISTS ligvte_tag ON ligvte (tag);
-- Un article vendu. pv : prix unitaire TTC de référence ; pvs : prix unitaire vendu (solde, saisie) ; pvt : total TTC de la ligne ;
-- remise : part des remises du ticket (règlements de remise) ; pvtttc = pvt - remise (ce que la ligne a rapporté), pvtht, tva ;
-- remiseartttc = pv * qt_vte - pvt. maj : 2 vente validée (le stock de l'article en tient compte), 0 débit en attente.
CREATE TABLE IF NOT EXISTS detvte (
    no_detvte BIGINT PRIMARY KEY,
    no_ligvte BIGINT NOT NULL,
    no_article BIGINT,
    no_critmod BIGINT,
    qt_vte INTEGER NOT NULL DEFAULT 0,
    date_vte DATE,
    maj INTEGER NOT NULL DEFAULT 0,
    defectueux BOOLEAN NOT NULL DEFAULT FALSE,
    gdefectueux BOOLEAN NOT NULL DEFAULT FALSE,
    pvtht NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvtttc NUMERIC(14,4) NOT NULL DEFAULT 0,
    taxe1 NUMERIC(10,6) NOT NULL DEFAULT 0,
    code_tva INTEGER NOT NULL DEFAULT 0,
    tva NUMERIC(14,4) NOT NULL DEFAULT 0,
    remise NUMERIC(14,4) NOT NULL DEFAULT 0,
    remiseht NUMERIC(14,4) NOT NULL DEFAULT 0,
    remiseartttc NUMERIC(14,4) NOT NULL DEFAULT 0,
    remiseartht NUMERIC(14,4) NOT NULL DEFAULT 0,
    ecotaxeht NUMERIC(14,4) NOT NULL DEFAULT 0,
    ecotaxettc NUMERIC(14,4) NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS no_libtaille BIGINT;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS no_sous_famille BIGINT;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS no_vendeur BIGINT;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS no_cpcarte BIGINT;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS code VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS libelle VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS pv NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS pvs NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS pvt NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS remiseauto NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS pamp NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS heure TIMESTAMP;
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS statut INTEGER NOT NULL DEFAULT 0;     -- ralrifen_Ventes.StatutVte
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS action BIGINT NOT NULL DEFAULT 0;      -- norteRo.QueVeuxTu.TAction
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS message_defectueux TEXT NOT NULL DEFAULT '';
ALTER TABLE detvte ADD COLUMN IF NOT EXISTS ordre INTEGER NOT NULL DEFAULT 0;
CREATE INDEX IF NOT EXISTS detvte_article ON detvte (no_article);
CREATE INDEX IF NOT EXISTS detvte_ligvte ON detvte (no_ligvte);
-- Modes de règlement : type_reg le code tapé en caisse (« es », « cb », « ft »…), flag RepCommon.ComportementReglement,
-- typereglement RepCommon.TypeReglement ; taux : parité des devises ; p100 : remise proposée.
CREATE TABLE IF NOT EXISTS reglement (
    no_reglement BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    flag INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
ALTER TABLE reglement ALTER COLUMN flag TYPE INTEGER;
ALTER TABLE reglement ADD COLUMN IF NOT EXISTS type_reg VARCHAR(10) NOT NULL DEFAULT '';
ALTER TABLE reglement ADD COLUMN IF NOT EXISTS typereglement INTEGER NOT NULL DEFAULT 0;
ALTER TABLE reglement ADD COLUMN IF NOT EXISTS no_monnaies BIGINT;
ALTER TABLE reglement ADD COLUMN IF NOT EXISTS taux NUMERIC(14,6) NOT NULL DEFAULT 1;
ALTER TABLE reglement ADD COLUMN IF NOT EXISTS p100 NUMERIC(10,4) NOT NULL DEFAULT 0;
ALTER TABLE reglement ADD COLUMN IF NOT EXISTS ordre INTEGER NOT NULL DEFAULT 0;
-- Un règlement d'un débit. rg : montant dans la monnaie du débit ; devise : montant dans la monnaie du règlement ; no_bon : bon
-- utilisé ; no_cpcarte : carte prépayée payée ou rechargée ; donnee : numéro de carte, libellé… ; tpe : validé par le TPE.
CREATE TABLE IF NOT EXISTS modreg (
    no_modreg BIGINT PRIMARY KEY,
    no_ligvte BIGINT NOT NULL,
    no_reglement BIGINT,
    rg NUMERIC(14,4) NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS rg NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS devise NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS taux NUMERIC(14,6) NOT NULL DEFAULT 1;
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS p100 NUMERIC(10,4);
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS date_dif DATE;
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS no_carte BIGINT;
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS no_bon BIGINT;
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS no_cpcarte BIGINT;
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS donnee VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS tpe BOOLEAN NOT NULL DEFAULT FALSE;
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS ordre INTEGER NOT NULL DEFAULT 0;
CREATE INDEX IF NOT EXISTS modreg_ligvte ON modreg (no_ligvte);
-- Bons (avoirs, bons d'achat, de remise, cadeaux, d'acompte) : leur code est dans code (type 2). n_retour : nombre de fois où le
-- bon a été repris en règlement (0 : valable) ; no_ligvte : le débit qui l'a émis ; no_ligvteretour : celui qui l'a repris.
CREATE TABLE IF NOT EXISTS bon (
    no_bon BIGINT PRIMARY KEY,
    no_code BIGINT,
    type_bon INTEGER NOT NULL DEFAULT 0,
    montant NUMERIC(14,4) NOT NULL DEFAULT 0,
    p100 NUMERIC(10,4),
    date_emis DATE,
    date_validite DATE,
    date_retour DATE,
    n_retour INTEGER NOT NULL DEFAULT 0,
    no_membre BIGINT,
    no_monnaies BIGINT,
    no_magasin BIGINT,
    no_ligvte BIGINT,
    no_ligvteretour BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS bon_membre ON bon (no_membre);
-- Cartes prépayées (cpcarte) de leur type (cpparam : rechargeable, valeur maximale, validité, infos demandées, magasins).
CREATE TABLE IF NOT EXISTS cpparam (
    no_cpparam BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    prefixe VARCHAR(20) NOT NULL DEFAULT '',     -- début des codes des cartes de ce type
    no_critmod BIGINT,                           -- l'article qui vend une carte de ce type
    rechargeable BOOLEAN NOT NULL DEFAULT FALSE,
    valeurmax BOOLEAN NOT NULL DEFAULT FALSE,
    maxvalue NUMERIC(14,4) NOT NULL DEFAULT 0,
    duree_validite INTEGER NOT NULL DEFAULT 12, -- mois (0 : sans fin)
    donnerutilisateur BOOLEAN NOT NULL DEFAULT FALSE,
    magasins TEXT NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS cpcarte (
    no_cpcarte BIGINT PRIMARY KEY,
    no_cpparam BIGINT,
    code VARCHAR(100) NOT NULL DEFAULT '',
    valeur NUMERIC(14,4) NOT NULL DEFAULT 0,
    date_depart DATE,
    date_validite DATE,
    vendue BOOLEAN NOT NULL DEFAULT FALSE,
    verrou BOOLEAN NOT NULL DEFAULT FALSE,
    pw VARCHAR(50) NOT NULL DEFAULT '',
    no_membre BIGINT,
    nom VARCHAR(255) NOT NULL DEFAULT '',
    message TEXT NOT NULL DEFAULT '',
    no_magasin BIGINT,
    no_ligvte BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX IF NOT EXISTS cpcarte_code ON cpcarte (code) WHERE quarantaine = 0;
-- Services vendus (paramètres : ts_params, complétée en fin de fichier).
CREATE TABLE IF NOT EXISTS tssuivis (
    no_tssuivis BIGINT PRIMARY KEY,
    no_ts_params BIGINT,
    no_detvte BIGINT,
    no_magasin BIGINT,
    no_membre BIGINT,
    prix NUMERIC(14,4) NOT NULL DEFAULT 0,
    date_prevue DATE,
    note_clients TEXT NOT NULL DEFAULT '',
    etat INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Remise en banque en aveugle : par journée et mode de règlement, le montant compté et le montant attendu.
CREATE TABLE IF NOT EXISTS remisaveugle (
    no_remisaveugle BIGINT PRIMARY KEY,
    no_entvte BIGINT NOT NULL,
    no_reglement BIGINT NOT NULL,
    montant NUMERIC(14,4) NOT NULL DEFAULT 0,
    attendu NUMERIC(14,4) NOT NULL DEFAULT 0,
    essais INTEGER NOT NULL DEFAULT 0,
    heure TIMESTAMP,
    no_profil BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- NF525 : chaque impression d'un ticket (MetierDebit.CompteTicket) : rang 0 le ticket, puis les duplicatas ; signée (chaîne « duplicataticket:<NUR> »).
CREATE TABLE IF NOT EXISTS duplicataticket (
    no_duplicataticket BIGINT PRIMARY KEY,
    no_ligvte BIGINT NOT NULL,
    ticket INTEGER NOT NULL DEFAULT 0,
    sansprix BOOLEAN NOT NULL DEFAULT FALSE,
    heure TIMESTAMP,
    no_profil BIGINT,
    signature TEXT
);
-- NF525, grands totaux (RepGestionBase.Replication.InsGrandTotalNF525) : par ticket, par journée, par mois, par nœud (NUR, dans
-- les 14 bits bas du numéro). gt : total de la période ; gtp : total perpétuel du nœud ; montantpartaux « taux:montant|… » (taux en
-- centièmes de %, montants en centimes) ; chacun signé dans sa chaîne.
CREATE TABLE IF NOT EXISTS grandticket (
    no_grandticket BIGINT PRIMARY KEY,
    no_ligvte BIGINT NOT NULL,
    gt NUMERIC(14,4) NOT NULL DEFAULT 0,
    gtp NUMERIC(16,4) NOT NULL DEFAULT 0,
    heurecloture TIMESTAMP NOT NULL DEFAULT now(),
    montantpartaux TEXT NOT NULL DEFAULT '',
    signature TEXT
);
CREATE TABLE IF NOT EXISTS grandtotal (
    no_grandtotal BIGINT PRIMARY KEY,
    code_grandtotal VARCHAR(30) NOT NULL DEFAULT '',
    no_entvte BIGINT NOT NULL,
    gt NUMERIC(14,4) NOT NULL DEFAULT 0,
    gtp NUMERIC(16,4) NOT NULL DEFAULT 0,
    nb_ticket INTEGER NOT NULL DEFAULT 0,
    heurecloture TIMESTAMP NOT NULL DEFAULT now(),
    montantpartaux TEXT NOT NULL DEFAULT '',
    signature TEXT
);
CREATE TABLE IF NOT EXISTS grandtotalperiode (
    no_grandtotalperiode BIGINT PRIMARY KEY,
    code_grandtotalperiode VARCHAR(30) NOT NULL DEFAULT '',
    no_magasin BIGINT,
    caisse SMALLINT,
    date_debut DATE NOT NULL,
    date_fin DATE NOT NULL,
    gt NUMERIC(14,4) NOT NULL DEFAULT 0,
    gtp NUMERIC(16,4) NOT NULL DEFAULT 0,
    nb_ticket INTEGER NOT NULL DEFAULT 0,
    heurecloture TIMESTAMP NOT NULL DEFAULT now(),
    montantpartaux TEXT NOT NULL DEFAULT '',
    signature TEXT
);
-- Claviers tactiles de la caisse (XML GestionVte.Tactile.ToucheTactilesXML) ; compteurs de passages à la porte des magasins.
CREATE TABLE IF NOT EXISTS clavierstactile (
    no_clavierstactile BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    donnees TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS compterpassage (
    no_compterpassage BIGINT PRIMARY KEY,
    no_magasin BIGINT NOT NULL,
    date DATE NOT NULL,
    heure TIMESTAMP NOT NULL,
    passage INTEGER NOT NULL DEFAULT 0,
    sens INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Le stock d'un article suit ses ventes validées (detvte.maj = 2, non supprimées) : -qt_vte ; qvt compte les quantités vendues.
CREATE OR REPLACE FUNCTION ralrifen_detvte_stock() RETURNS trigger AS $$
BEGIN
    IF TG_OP <> 'INSERT' AND OLD.no_article IS NOT NULL AND OLD.maj = 2 AND OLD.quarantaine = 0 THEN
        UPDATE article SET stock = stock + OLD.qt_vte, qvt = qvt - OLD.qt_vte WHERE no_article = OLD.no_article;
    END IF;
    IF TG_OP <> 'DELETE' AND NEW.no_article IS NOT NULL AND NEW.maj = 2 AND NEW.quarantaine = 0 THEN
        UPDATE article SET stock = stock - NEW.qt_vte, qvt = qvt + NEW.qt_vte,
            premiere_date_vte = LEAST(COALESCE(premiere_date_vte, NEW.date_vte), NEW.date_vte),
            derniere_date_vte = GREATEST(COALESCE(derniere_date_vte, NEW.date_vte), NEW.date_vte)
        WHERE no_article = NEW.no_article;
    END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS detvte_stock ON detvte;
CREATE TRIGGER detvte_stock AFTER INSERT OR DELETE OR UPDATE OF qt_vte, no_article, maj, quarantaine ON detvte
    FOR EACH ROW EXECUTE FUNCTION ralrifen_detvte_stock();
-- Modes de règlement de base (numéros fixes, sous les numéros donnés par la séquence) : la caisse tape leur code.
INSERT INTO reglement (no_reglement, type_reg, libelle, flag, typereglement, ordre) VALUES
    (201 << 14, 'es', 'Espèces', 0, 1, 1),
    (202 << 14, 'ch', 'Chèque', 4, 2, 2),
    (203 << 14, 'cb', 'Carte bancaire', 0, 3, 3),
    (204 << 14, 'ft', 'Fin de transaction', 268435456, 0, 90),
    (205 << 14, 're', 'Remise', 4096, 5, 10),
    (206 << 14, 'av', 'Avoir client', 524288 | 16, 6, 20),
    (207 << 14, 'ba', 'Bon d''achat', 5767168 | 16, 8, 21),
    (208 << 14, 'at', 'Mise en attente', 805306368, 0, 91),
    (209 << 14, 'rf', 'Remise fidélité', 4096 | 128, 5, 11),
    (210 << 14, 'cp', 'Carte prépayée', 256, 9, 22),
    (211 << 14, 'rc', 'Recharge de carte prépayée', 3670016, 9, 23),
    (212 << 14, 'cd', 'Crédit (bon de règlement différé)', 6291456, 0, 24),
    (213 << 14, 'cf', 'Chèque différé', 4 | 262144 | 16384, 2, 25)
ON CONFLICT DO NOTHING;
CREATE TABLE IF NOT EXISTS profil (
    no_profil BIGINT PRIMARY KEY,
    nom VARCHAR(255) NOT NULL DEFAULT '',
    mail VARCHAR(255) NOT NULL DEFAULT '',
    no_rev_user BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Abonnements des profils aux messages du système (ralrifen_Systeme.IMail.MetierMsg.SystemSend) : chaque profil abonné à un type
-- d'information (TypeInfoSyst : 1 = alertes de stock) reçoit ces messages à l'adresse profil.mail ; il s'en désabonne en supprimant la ligne.
CREATE TABLE IF NOT EXISTS abonnement_infosyst (
    no_profil BIGINT NOT NULL,
    typeinfosyst INTEGER NOT NULL,
    PRIMARY KEY (no_profil, typeinfosyst)
);
-- Groupes de profils : de droits (rights <> '*') ou de diffusion (rights = '*') ; composition : appartenance d'un profil à un
-- groupe, active ou non, retirée par quarantaine (PMGroupProfil charge « … AND quarantaine = 0 » sur la jointure des deux tables).
CREATE TABLE IF NOT EXISTS groupe_profils (
    no_groupe_profils BIGINT PRIMARY KEY,
    groupname VARCHAR(255) NOT NULL DEFAULT '',
    rights TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS groupe_profils_composition (
    no_groupe_profils_composition BIGINT PRIMARY KEY,
    no_profil BIGINT NOT NULL,
    no_groupe_profils BIGINT NOT NULL,
    actif BOOLEAN NOT NULL DEFAULT TRUE,
    quarantaine INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS facture (
    no_facture BIGINT PRIMARY KEY,
    annee INTEGER,
    codefacture BIGINT,
    type INTEGER NOT NULL DEFAULT 0,
    sens INTEGER NOT NULL DEFAULT 1,
    date DATE DEFAULT current_date,
    datecreation TIMESTAMP,
    dateexigibilite DATE,
    dateimpression TIMESTAMP,
    heure TIMESTAMP,
    note TEXT NOT NULL DEFAULT '',
    ticket INTEGER NOT NULL DEFAULT 0,
    version BIGINT NOT NULL DEFAULT 0,
    signature TEXT,
    montantpartaux TEXT NOT NULL DEFAULT '',
    n_ligne INTEGER NOT NULL DEFAULT 0,
    nolien INTEGER NOT NULL DEFAULT 0,
    pvtht NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvtttc NUMERIC(14,4) NOT NULL DEFAULT 0,
    ecotaxeht NUMERIC(14,4) NOT NULL DEFAULT 0,
    ecotaxettc NUMERIC(14,4) NOT NULL DEFAULT 0,
    no_membre BIGINT,
    no_familleclient BIGINT,
    no_societe BIGINT,
    no_magasin BIGINT,
    no_societee BIGINT,
    no_magasine BIGINT,
    no_last_facture BIGINT,
    no_rev_entite BIGINT,
    no_rev_client BIGINT,
    no_rev_profil BIGINT,
    ac_nom VARCHAR(255) NOT NULL DEFAULT '',
    ac_raisonsociale VARCHAR(255) NOT NULL DEFAULT '',
    ac_adresse1 VARCHAR(255) NOT NULL DEFAULT '',
    ac_adresse2 VARCHAR(255) NOT NULL DEFAULT '',
    ac_adresse3 VARCHAR(255) NOT NULL DEFAULT '',
    ac_code_poste VARCHAR(20) NOT NULL DEFAULT '',
    ac_ville VARCHAR(100) NOT NULL DEFAULT '',
    ac_pays VARCHAR(100) NOT NULL DEFAULT '',
    action BOOLEAN NOT NULL DEFAULT FALSE,
    t_annulation BOOLEAN NOT NULL DEFAULT FALSE,
    t_nolien INTEGER NOT NULL DEFAULT 0,
    t_no_new_facture BIGINT,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS tvafacture (
    no_tvafacture BIGINT PRIMARY KEY,
    no_facture BIGINT NOT NULL,
    code_ligne INTEGER NOT NULL DEFAULT 0,
    code_tva INTEGER NOT NULL DEFAULT 0,
    taxe1 NUMERIC(10,6) NOT NULL DEFAULT 0,
    tva NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvtht NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvtttc NUMERIC(14,4) NOT NULL DEFAULT 0,
    remisettc NUMERIC(14,4) NOT NULL DEFAULT 0,
    remiseht NUMERIC(14,4) NOT NULL DEFAULT 0,
    remiseartttc NUMERIC(14,4) NOT NULL DEFAULT 0,
    remiseartht NUMERIC(14,4) NOT NULL DEFAULT 0,
    ecotaxeht NUMERIC(14,4) NOT NULL DEFAULT 0,
    ecotaxettc NUMERIC(14,4) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS ligvtefacture (
    no_ligvtefacture BIGINT PRIMARY KEY,
    no_facture BIGINT NOT NULL,
    no_ligvte BIGINT NOT NULL,
    no_magasin BIGINT
);
CREATE TABLE IF NOT EXISTS mvtmagasinfacture (
    no_mvtmagasinfacture BIGINT PRIMARY KEY,
    no_facture BIGINT NOT NULL,
    no_mvtmagasin BIGINT NOT NULL,
    no_magasin BIGINT
);
CREATE TABLE IF NOT EXISTS duplicata (
    no_duplicata BIGINT PRIMARY KEY,
    no_facture BIGINT NOT NULL,
    ticket INTEGER NOT NULL DEFAULT 0,
    heure TIMESTAMP,
    type_impression INTEGER NOT NULL DEFAULT 0,
    no_rev_user BIGINT,
    signature TEXT
);
-- facture.t_nolien : nombre de liens (lignes de vente et documents de stock) ; t_no_new_facture / t_annulation : la facture
-- qui la remplace (no_last_facture = elle) et si elle est annulée par elle.
CREATE OR REPLACE FUNCTION ralrifen_facture_nolien(fac BIGINT) RETURNS void AS $$
    UPDATE facture SET t_nolien = (SELECT count(*) FROM ligvtefacture WHERE no_facture = fac) + (SELECT count(*) FROM mvtmagasinfacture WHERE no_facture = fac)
    WHERE no_facture = fac
$$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION ralrifen_facturelien_t() RETURNS trigger AS $$
BEGIN
    IF TG_OP <> 'INSERT' THEN PERFORM ralrifen_facture_nolien(OLD.no_facture); END IF;
    IF TG_OP <> 'DELETE' THEN PERFORM ralrifen_facture_nolien(NEW.no_facture); END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS ligvtefacture_t ON ligvtefacture;
CREATE TRIGGER ligvtefacture_t AFTER INSERT OR UPDATE OR DELETE ON ligvtefacture FOR EACH ROW EXECUTE FUNCTION ralrifen_facturelien_t();
DROP TRIGGER IF EXISTS mvtmagasinfacture_t ON mvtmagasinfacture;
CREATE TRIGGER mvtmagasinfacture_t AFTER INSERT OR UPDATE OR DELETE ON mvtmagasinfacture FOR EACH ROW EXECUTE FUNCTION ralrifen_facturelien_t();
CREATE OR REPLACE FUNCTION ralrifen_facture_t() RETURNS trigger AS $$
BEGIN
    IF TG_OP <> 'INSERT' AND OLD.no_last_facture IS NOT NULL AND OLD.no_last_facture IS DISTINCT FROM NEW.no_last_facture THEN
        UPDATE facture SET t_no_new_facture = NULL, t_annulation = FALSE WHERE no_facture = OLD.no_last_facture;
    END IF;
    IF NEW.no_last_facture IS NOT NULL AND NEW.quarantaine = 0 THEN
        UPDATE facture SET t_no_new_facture = NEW.no_facture, t_annulation = TRUE WHERE no_facture = NEW.no_last_facture;
    END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS facture_t ON facture;
CREATE TRIGGER facture_t AFTER INSERT OR UPDATE OF no_last_facture, quarantaine ON facture FOR EACH ROW EXECUTE FUNCTION ralrifen_facture_t();
-- Une facture insérée n'a encore ni lien ni remplaçante, même copiée d'une autre (MetierFacture.ModifyFromNoFacture : CloneNew).
CREATE OR REPLACE FUNCTION ralrifen_facture_insert_t() RETURNS trigger AS $$
BEGIN
    NEW.t_nolien := 0; NEW.t_no_new_facture := NULL; NEW.t_annulation := FALSE;
    RETURN NEW;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS facture_insert_t ON facture;
CREATE TRIGGER facture_insert_t BEFORE INSERT ON facture FOR EACH ROW EXECUTE FUNCTION ralrifen_facture_insert_t();

-- ---------------------------------------------------------------------------------------------------------------------
-- Soldes (démarques), inventaires, alertes de stock, top des ventes, définitions d'analyses, mailings
-- ---------------------------------------------------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS soldeentete (
    no_soldeentete BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    code VARCHAR(100) NOT NULL DEFAULT '',
    ndemarque INTEGER NOT NULL DEFAULT 1,
    periode1 INTEGER NOT NULL DEFAULT 0,
    periode2 INTEGER NOT NULL DEFAULT 0,
    periode3 INTEGER NOT NULL DEFAULT 0,
    periode4 INTEGER NOT NULL DEFAULT 0,
    periode5 INTEGER NOT NULL DEFAULT 0,
    periode6 INTEGER NOT NULL DEFAULT 0,
    promotion BOOLEAN NOT NULL DEFAULT FALSE,
    magasin BOOLEAN NOT NULL DEFAULT TRUE,
    internet BOOLEAN NOT NULL DEFAULT TRUE,
    alldate BOOLEAN NOT NULL DEFAULT TRUE,
    date_debut DATE,
    date_fin DATE,
    typearrondi TEXT,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS soldemagasin (
    no_soldemagasin BIGINT PRIMARY KEY,
    no_soldeentete BIGINT NOT NULL,
    no_magasin BIGINT NOT NULL,
    date1 DATE,
    date2 DATE,
    date3 DATE,
    date4 DATE,
    date5 DATE,
    date6 DATE,
    date_fin DATE,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS soldeprix (
    no_soldeprix BIGINT PRIMARY KEY,
    no_soldemagasin BIGINT NOT NULL,
    no_article BIGINT NOT NULL,
    p1 NUMERIC(10,4) NOT NULL DEFAULT 0,
    p2 NUMERIC(10,4) NOT NULL DEFAULT 0,
    p3 NUMERIC(10,4) NOT NULL DEFAULT 0,
    p4 NUMERIC(10,4) NOT NULL DEFAULT 0,
    p5 NUMERIC(10,4) NOT NULL DEFAULT 0,
    p6 NUMERIC(10,4) NOT NULL DEFAULT 0,
    pvs1 NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvs2 NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvs3 NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvs4 NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvs5 NUMERIC(14,4) NOT NULL DEFAULT 0,
    pvs6 NUMERIC(14,4) NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS invent (
    no_invent BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    date DATE,
    filtre TEXT NOT NULL DEFAULT '',
    state INTEGER NOT NULL DEFAULT 0,
    no_monnaies BIGINT,
    no_entmvt BIGINT,
    newformat BOOLEAN NOT NULL DEFAULT TRUE,
    percentprepa INTEGER NOT NULL DEFAULT 0,
    date_derniere_prepa TIMESTAMP,
    priv BOOLEAN NOT NULL DEFAULT FALSE,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS invmagasin (
    no_invmagasin BIGINT PRIMARY KEY,
    no_invent BIGINT NOT NULL,
    no_magasin BIGINT NOT NULL,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS invnewarticle (
    no_article BIGINT NOT NULL,
    no_invmagasin BIGINT NOT NULL,
    qsr INTEGER NOT NULL DEFAULT 0,
    qsb INTEGER NOT NULL DEFAULT 0,
    qsi INTEGER NOT NULL DEFAULT 0,
    pamp NUMERIC(14,4) NOT NULL DEFAULT 0,
    qtransit INTEGER NOT NULL DEFAULT 0,
    decote NUMERIC(10,4) NOT NULL DEFAULT 0,
    CONSTRAINT invnewarticle_cle UNIQUE (no_invmagasin, no_article)
);
CREATE TABLE IF NOT EXISTS invnewcritmod (
    no_critmod BIGINT NOT NULL,
    no_invent BIGINT NOT NULL,
    CONSTRAINT invnewcritmod_cle UNIQUE (no_invent, no_critmod)
);
CREATE TABLE IF NOT EXISTS invarticle (
    no_invarticle BIGINT PRIMARY KEY,
    no_invent BIGINT NOT NULL,
    no_article BIGINT NOT NULL,
    qsr INTEGER NOT NULL DEFAULT 0,
    qsb INTEGER NOT NULL DEFAULT 0,
    qsi INTEGER NOT NULL DEFAULT 0,
    pamp NUMERIC(14,4) NOT NULL DEFAULT 0,
    decote NUMERIC(10,4) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS invcritmod (
    no_invcritmod BIGINT PRIMARY KEY,
    no_invent BIGINT NOT NULL,
    no_critmod BIGINT NOT NULL
);
CREATE TABLE IF NOT EXISTS entinvbar (
    no_entinvbar BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    no_magasin BIGINT,
    no_invent BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS invcode (
    no_invcode BIGINT PRIMARY KEY,
    no_entinvbar BIGINT NOT NULL,
    code VARCHAR(100) NOT NULL DEFAULT '',
    qte_d INTEGER NOT NULL DEFAULT 0,
    qte_m INTEGER NOT NULL DEFAULT 0,
    maj INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);

-- Historiques des mouvements par article (MetierInventaire : stock théorique à une date) : qte en unités, paqte la
-- valeur d'achat, datevaleur la date où le mouvement a pris effet, no_magasin le magasin de l'article. Documents et ventes validés (maj = 2) seulement.
CREATE OR REPLACE VIEW _view_histo_vte AS
    SELECT d.no_article, d.qt_vte AS qte, d.qt_vte * COALESCE(a.pamp, 0) AS paqte, d.date_vte AS datevaleur, a.no_magasin
    FROM detvte AS d JOIN article AS a ON a.no_article = d.no_article
    WHERE d.maj = 2 AND d.quarantaine = 0;
CREATE OR REPLACE VIEW _view_histo_vtegros AS
    SELECT d.no_article, d.qt_mvt AS qte, d.qt_mvt * d.paht AS paqte, mm.datevaleur, mm.no_magasin
    FROM mvtdet AS d JOIN mvtlig AS l ON l.no_mvtlig = d.no_mvtlig JOIN mvtmagasin AS mm ON mm.no_mvtmagasin = l.no_mvtmagasin
    WHERE mm.typeent = 192 AND mm.maj = 2 AND mm.quarantaine = 0 AND d.quarantaine = 0;
CREATE OR REPLACE VIEW _view_histo_traemission AS
    SELECT d.no_article, d.qt_mvt AS qte, d.qt_mvt * d.paht AS paqte, mm.datevaleur, mm.no_magasin
    FROM mvtdet AS d JOIN mvtlig AS l ON l.no_mvtlig = d.no_mvtlig JOIN mvtmagasin AS mm ON mm.no_mvtmagasin = l.no_mvtmagasin
    WHERE mm.typeent = 64 AND mm.maj = 2 AND mm.quarantaine = 0 AND d.quarantaine = 0;
CREATE OR REPLACE VIEW _view_histo_trareception AS
    SELECT d.no_article, d.qt_mvt AS qte, d.qt_mvt * d.paht AS paqte, mm.datevaleur, mm.no_magasin
    FROM mvtdet AS d JOIN mvtlig AS l ON l.no_mvtlig = d.no_mvtlig JOIN mvtmagasin AS mm ON mm.no_mvtmagasin = l.no_mvtmagasin
    WHERE mm.typeent = 128 AND mm.maj = 2 AND mm.quarantaine = 0 AND d.quarantaine = 0;
-- Transit (compteur qtraem de l'article émetteur) : émis après la date (entré en transit) et reçu après la date (sorti du
-- transit, compté sur l'article émetteur de la même déclinaison et taille).
CREATE OR REPLACE VIEW _view_histo_traemissiontheorique AS
    SELECT d.no_article, d.qt_mvt AS qte, d.qt_mvt * d.paht AS paqte, mm.datevaleur, mm.no_magasin
    FROM mvtdet AS d JOIN mvtlig AS l ON l.no_mvtlig = d.no_mvtlig JOIN mvtmagasin AS mm ON mm.no_mvtmagasin = l.no_mvtmagasin
    WHERE mm.typeent = 64 AND mm.maj = 2 AND mm.quarantaine = 0 AND d.quarantaine = 0;
CREATE OR REPLACE VIEW _view_histo_receptransit AS
    SELECT ae.no_article, d.qt_mvt AS qte, d.qt_mvt * d.paht AS paqte, mm.datevaleur, ae.no_magasin
    FROM mvtdet AS d JOIN mvtlig AS l ON l.no_mvtlig = d.no_mvtlig JOIN mvtmagasin AS mm ON mm.no_mvtmagasin = l.no_mvtmagasin
    JOIN article AS ar ON ar.no_article = d.no_article
    JOIN article AS ae ON ae.no_critmod = ar.no_critmod AND ae.no_libtaille = ar.no_libtaille AND ae.no_magasin = mm.no_magasinlien
    WHERE mm.typeent = 128 AND mm.maj = 2 AND mm.quarantaine = 0 AND d.quarantaine = 0;
CREATE OR REPLACE VIEW _view_histo_mvt AS
    SELECT d.no_article, d.qt_liv AS qte, d.qt_liv * d.pa AS paqte, e.date_ent AS datevaleur, e.no_magasin
    FROM detmvt AS d JOIN ligmvt AS l ON l.no_ligmvt = d.no_ligmvt JOIN entmvt AS e ON e.no_entmvt = l.no_entmvt
    WHERE e.quarantaine = 0 AND NOT e.annulation;

-- Alertes de stock (ScanStockIdealAlerts) : règles (valeur = ParamsAlerte en XML, filtre = filtre d'articles en XML)
-- et articles en alerte.
CREATE TABLE IF NOT EXISTS alerte (
    no_alerte BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    date DATE NOT NULL DEFAULT current_date,
    filtre TEXT NOT NULL DEFAULT '',
    nb_jours INTEGER NOT NULL DEFAULT 0,
    type_alerte INTEGER NOT NULL DEFAULT 0,
    valeur TEXT NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS alerte_article (
    no_alerte_article BIGINT PRIMARY KEY,
    no_alerte BIGINT NOT NULL,
    no_article BIGINT NOT NULL,
    enalerte BOOLEAN NOT NULL DEFAULT FALSE,
    date_debut TIMESTAMP
);

-- Top des ventes : un seul entête (l'enregistrement supprime tous les entêtes), ses lignes partent avec lui.
CREATE TABLE IF NOT EXISTS topventeent (
    no_topventeent BIGINT PRIMARY KEY,
    date DATE,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS topvente (
    no_topvente BIGINT PRIMARY KEY,
    no_topventeent BIGINT NOT NULL REFERENCES topventeent(no_topventeent) ON DELETE CASCADE,
    description VARCHAR(255) NOT NULL DEFAULT '',
    info1 VARCHAR(255) NOT NULL DEFAULT '',
    info2 VARCHAR(255) NOT NULL DEFAULT '',
    position INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS definitions (
    no_definitions BIGINT PRIMARY KEY,
    uid VARCHAR(100) NOT NULL DEFAULT '',
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    path VARCHAR(500) NOT NULL DEFAULT '',
    revision INTEGER NOT NULL DEFAULT 0,
    category INTEGER NOT NULL DEFAULT 0,
    selector VARCHAR(255) NOT NULL DEFAULT '',
    md5 VARCHAR(32) NOT NULL DEFAULT '',
    def TEXT NOT NULL DEFAULT '',
    no_profil TEXT,
    protected BOOLEAN NOT NULL DEFAULT FALSE,
    enabled BOOLEAN NOT NULL DEFAULT TRUE,
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS mini_report_profil (
    no_mini_report_profil BIGINT PRIMARY KEY,
    no_definitions BIGINT NOT NULL,
    no_profil BIGINT NOT NULL,
    location VARCHAR(100) NOT NULL DEFAULT ''
);
-- Les modèles d'impression livrés avec le programme (Modeles/*.xml, importés au démarrage dans definitions) pour les formats que
-- nul module ne déclare : factures (FACTURE_DETAIL_1, repli de tous les formats de facture) et bon de réception client.
INSERT INTO params_base (params_key, params_value) VALUES ('customreport_facture_detail_1', '{4d1f0c62-5b7e-4e1a-9a37-7c0e1f2a3b01}'),
    ('customreport_bon_reception_client', '{e3a5b7c9-1d2f-4a6b-8c0e-2f4a6c8e0a01}') ON CONFLICT DO NOTHING;

-- Mailings (MetierMailing) : l'envoi, ses destinataires et les bons qu'il a générés.
CREATE TABLE IF NOT EXISTS mailing (
    no_mailing BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    date TIMESTAMP NOT NULL DEFAULT now(),
    type INTEGER NOT NULL DEFAULT 0,
    params TEXT NOT NULL DEFAULT '',
    message TEXT NOT NULL DEFAULT '',
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS mailingmembre (
    no_mailingmembre BIGINT PRIMARY KEY,
    no_mailing BIGINT NOT NULL,
    no_membre BIGINT NOT NULL,
    envoye BOOLEAN NOT NULL DEFAULT FALSE,
    no_bon BIGINT
);

-- Système : opérations différées, journaux applicatifs, correspondance des numéros fusionnés, chaînes de signatures NF525.
CREATE TABLE IF NOT EXISTS operations (
    no_operations BIGINT PRIMARY KEY,
    flag INTEGER NOT NULL DEFAULT 0,
    date TIMESTAMP NOT NULL DEFAULT now(),
    instructions TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS logapplicatif (
    no_logapplicatif BIGINT PRIMARY KEY,
    date TIMESTAMP NOT NULL DEFAULT now(),
    type INTEGER NOT NULL DEFAULT 0,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS detlog (
    no_detlog BIGINT PRIMARY KEY,
    no_logapplicatif BIGINT NOT NULL,
    date TIMESTAMP NOT NULL DEFAULT now(),
    type INTEGER NOT NULL DEFAULT 0,
    message TEXT NOT NULL DEFAULT ''
);
-- Correspondance des numéros internes fusionnés (RepGestionBase.Replication.InstMappage, MetierModele.Fusion) :
-- l'ancien numéro vno_interne de la table nomtable est remplacé par rno_interne.
CREATE TABLE IF NOT EXISTS mappage (
    nomtable VARCHAR(64) NOT NULL,
    vno_interne BIGINT NOT NULL,
    rno_interne BIGINT NOT NULL,
    date TIMESTAMP NOT NULL DEFAULT now(),
    PRIMARY KEY (nomtable, vno_interne)
);
-- NF525 (RepGestionBase.Replication.InsSignerVente) : la dernière signature de chaque chaîne ("facture:<NUR>", "duplicata:<NUR>"),
-- verrouillée (FOR UPDATE) pendant la signature d'un document, et le nombre de documents signés dans la chaîne.
CREATE TABLE IF NOT EXISTS nf525_chaine (
    chaine VARCHAR(64) PRIMARY KEY,
    derniere_signature TEXT NOT NULL DEFAULT '',
    nombre BIGINT NOT NULL DEFAULT 0
);
-- NF525 : les clés publiques (RSA, XML) qui vérifient les signatures des documents signés sur le nœud nur.
CREATE TABLE IF NOT EXISTS nf525_cle (
    empreinte VARCHAR(64) PRIMARY KEY,
    nur INTEGER NOT NULL,
    cle_publique TEXT NOT NULL,
    date_creation TIMESTAMP NOT NULL DEFAULT now()
);

-- Tables d'autres modules que la fusion de modèles (MetierModele.Fusion) repointe : leurs colonnes de liens seulement.
CREATE TABLE IF NOT EXISTS detplan (no_detplan BIGINT PRIMARY KEY, no_niveau1 BIGINT, no_niveau2 BIGINT, no_niveau3 BIGINT, no_niveau4 BIGINT,
    no_categorie1 BIGINT, no_categorie2 BIGINT, no_categorie3 BIGINT, no_categorie4 BIGINT);
CREATE TABLE IF NOT EXISTS historique (no_historique BIGINT PRIMARY KEY, no_modele BIGINT, no_categorie1 BIGINT, no_categorie2 BIGINT,
    no_categorie3 BIGINT, no_categorie4 BIGINT);
CREATE TABLE IF NOT EXISTS lot (no_lot BIGINT PRIMARY KEY, no_critmod BIGINT, quarantaine INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS lotcomposant (no_lotcomposant BIGINT PRIMARY KEY, no_lot BIGINT, no_critmod BIGINT, no_libtaille BIGINT);
CREATE TABLE IF NOT EXISTS lotprix (no_lotprix BIGINT PRIMARY KEY, no_article BIGINT);
CREATE TABLE IF NOT EXISTS location (no_location BIGINT PRIMARY KEY, no_critmod BIGINT);
CREATE TABLE IF NOT EXISTS modcrit (no_modcrit BIGINT PRIMARY KEY, no_modele BIGINT, no_critmod BIGINT);
CREATE TABLE IF NOT EXISTS cp_param (no_cp_param BIGINT PRIMARY KEY, no_critmod BIGINT);
CREATE TABLE IF NOT EXISTS re_critmod (no_re_critmod BIGINT PRIMARY KEY, no_critmod BIGINT);
CREATE TABLE IF NOT EXISTS ts_params (no_ts_params BIGINT PRIMARY KEY, no_critmod BIGINT);
CREATE TABLE IF NOT EXISTS si_critmod (no_si_critmod BIGINT PRIMARY KEY, no_critmod BIGINT);
CREATE TABLE IF NOT EXISTS si_modele (no_si_modele BIGINT PRIMARY KEY, no_modele BIGINT);
CREATE TABLE IF NOT EXISTS si_userrating (no_si_userrating BIGINT PRIMARY KEY, no_modele BIGINT);
CREATE TABLE IF NOT EXISTS si_ligcdecli (no_si_ligcdecli BIGINT PRIMARY KEY, no_critmod BIGINT);
CREATE TABLE IF NOT EXISTS si_detcdecli (no_si_detcdecli BIGINT PRIMARY KEY, no_article BIGINT);
CREATE TABLE IF NOT EXISTS dettar (no_dettar BIGINT PRIMARY KEY, no_article BIGINT);
CREATE TABLE IF NOT EXISTS pamonnaies (no_pamonnaies BIGINT PRIMARY KEY, no_article BIGINT, no_monnaies BIGINT, pa NUMERIC(14,4) NOT NULL DEFAULT 0);
DO $$
DECLARE t TEXT;
BEGIN
    FOREACH t IN ARRAY ARRAY['niveau1', 'niveau2', 'niveau3', 'niveau4', 'categorie1', 'categorie2', 'categorie3', 'categorie4'] LOOP
        EXECUTE format('CREATE TABLE IF NOT EXISTS si_%1$s (no_si_%1$s BIGINT PRIMARY KEY, no_%1$s BIGINT)', t);
        EXECUTE format('CREATE TABLE IF NOT EXISTS ref_%1$s (no_ref_%1$s BIGINT PRIMARY KEY, no_%1$s BIGINT)', t);
    END LOOP;
END $$;

-- Un document supprimé (purge MetierSuppressionBASE : entête seul, en quarantaine depuis plus d'un mois) emporte ses lignes.
CREATE OR REPLACE FUNCTION ralrifen_supprime_lignes() RETURNS trigger AS $$
BEGIN
    CASE TG_TABLE_NAME
        WHEN 'entmvt' THEN
            DELETE FROM detmvt WHERE no_ligmvt IN (SELECT no_ligmvt FROM ligmvt WHERE no_entmvt = OLD.no_entmvt);
            DELETE FROM ligmvt WHERE no_entmvt = OLD.no_entmvt;
        WHEN 'entcde' THEN
            DELETE FROM detcde WHERE no_ligcde IN (SELECT no_ligcde FROM ligcde WHERE no_entcde = OLD.no_entcde);
            DELETE FROM ligcde WHERE no_entcde = OLD.no_entcde;
        WHEN 'enttrabar' THEN
            DELETE FROM tracode WHERE no_enttrabar = OLD.no_enttrabar;
            DELETE FROM tralienbar WHERE no_enttrabar = OLD.no_enttrabar;
        WHEN 'facture' THEN
            DELETE FROM tvafacture WHERE no_facture = OLD.no_facture;
            DELETE FROM ligvtefacture WHERE no_facture = OLD.no_facture;
            DELETE FROM mvtmagasinfacture WHERE no_facture = OLD.no_facture;
            DELETE FROM duplicata WHERE no_facture = OLD.no_facture;
    END CASE;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DO $$
DECLARE t TEXT;
BEGIN
    FOREACH t IN ARRAY ARRAY['entmvt', 'entcde', 'enttrabar', 'facture'] LOOP
        EXECUTE format('DROP TRIGGER IF EXISTS %1$s_supprime_lignes ON %1$s', t);
        EXECUTE format('CREATE TRIGGER %1$s_supprime_lignes AFTER DELETE ON %1$s FOR EACH ROW EXECUTE FUNCTION ralrifen_supprime_lignes()', t);
    END LOOP;
END $$;

-- Date de dernière modification des documents que la purge parcourt.
DO $$
DECLARE t TEXT;
BEGIN
    FOREACH t IN ARRAY ARRAY['entech', 'entmvt', 'entcde', 'facture', 'enttrabar', 'entmvtbar', 'entprixbar', 'entrecbar',
                             'soldeentete', 'invent', 'mailing'] LOOP
        EXECUTE format('DROP TRIGGER IF EXISTS %1$s_lastmodif ON %1$s', t);
        EXECUTE format('CREATE TRIGGER %1$s_lastmodif BEFORE UPDATE ON %1$s FOR EACH ROW EXECUTE FUNCTION ralrifen_t_lastmodif(%2$s)', t,
                       CASE t WHEN 'entmvt' THEN '''qt_liv'', ''pa'', ''pv'', ''pvht''' ELSE '' END);
    END LOOP;
END $$;

-- Les enregistrements « aucun » (16384) vers lesquels pointent les modèles et déclinaisons sans valeur, et la France
-- (1949696), pays par défaut des magasins et des taxes.
INSERT INTO niveau1 (no_niveau1) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO niveau2 (no_niveau2) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO niveau3 (no_niveau3) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO niveau4 (no_niveau4) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO categorie1 (no_categorie1) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO categorie2 (no_categorie2) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO categorie3 (no_categorie3) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO categorie4 (no_categorie4) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO collection (no_collection) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO saison (no_saison) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO marque (no_marque) VALUES (16384) ON CONFLICT DO NOTHING;
-- Pays, monnaie et société « aucun » : les valeurs par défaut des paramètres PaysDefaut, MonnaieDefaut, SocieteDefaut.
INSERT INTO pays (no_pays) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO monnaies (no_monnaies) VALUES (16384) ON CONFLICT DO NOTHING;
INSERT INTO societe (no_societe) VALUES (16384) ON CONFLICT DO NOTHING;
-- codeiso : langue et pays, « fr-FR » (Ralvemex en lit le pays, la géolocalisation ses deux dernières lettres) ; 'FR' des bases d'avant.
INSERT INTO pays (no_pays, pays, codeiso) VALUES (1949696, 'france', 'fr-FR') ON CONFLICT DO NOTHING;
UPDATE pays SET codeiso = 'fr-FR' WHERE no_pays = 1949696 AND codeiso = 'FR';

-- Ventes en caisse (suite) : colonnes ajoutées à des tables créées plus haut par d'autres blocs.
-- Le magasin et la caisse où un profil vend (MetierJourneeVente.AutoCreateVente(ctx, no_profil, …)).
ALTER TABLE profil ADD COLUMN IF NOT EXISTS no_magasin BIGINT;
ALTER TABLE profil ADD COLUMN IF NOT EXISTS caisse SMALLINT;
-- Identifiants d'un superviseur pour l'invite de droits des écrans (AvControl.VBVerrouNext) : motdepasse = 'sha256:<sel>:' ||
-- encode(sha256(('<sel>' || '<mot de passe>')::bytea), 'hex') ; vide : le profil ne peut rien autoriser.
ALTER TABLE profil ADD COLUMN IF NOT EXISTS login VARCHAR(100) NOT NULL DEFAULT '';
ALTER TABLE profil ADD COLUMN IF NOT EXISTS motdepasse VARCHAR(255) NOT NULL DEFAULT '';
-- Services (réparations, retouches…) : paramètres (ts_params) par sous-famille ou déclinaison, et suivi des services vendus.
ALTER TABLE ts_params ADD COLUMN IF NOT EXISTS libelle VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE ts_params ADD COLUMN IF NOT EXISTS no_sous_famille BIGINT;
ALTER TABLE ts_params ADD COLUMN IF NOT EXISTS suivi BOOLEAN NOT NULL DEFAULT FALSE;
ALTER TABLE ts_params ADD COLUMN IF NOT EXISTS nombredecopy INTEGER NOT NULL DEFAULT 1;
ALTER TABLE ts_params ADD COLUMN IF NOT EXISTS delai INTEGER NOT NULL DEFAULT 0;
ALTER TABLE ts_params ADD COLUMN IF NOT EXISTS quarantaine INTEGER NOT NULL DEFAULT 0;
-- NF525 : la clé privée de signature du nœud, créée pour la base au premier document signé et gardée avec sa clé publique.
ALTER TABLE nf525_cle ADD COLUMN IF NOT EXISTS cle_privee TEXT;

-- Part 008: PrestaShop mapping (ralrifen_Systeme.Utilitaire.MegaMappage) : tables de correspondance nommées (« PrestaShop-<no_si_site> »),
-- par catégorie (« marque », « article », « logo »…), entre un numéro interne et l'identifiant d'un système extérieur ; elles
-- gardent aussi les pointeurs de synchronisation (catégories « globalVar » et « …_syncinfo »). mode : 0 Simple, 1 Multiple.
CREATE TABLE IF NOT EXISTS mega_mappage_map (
    no_mega_mappage_map BIGINT PRIMARY KEY,
    nom VARCHAR(200) NOT NULL UNIQUE,
    mode INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS mega_mappage_category (
    no_mega_mappage_category BIGINT PRIMARY KEY,
    no_mega_mappage_map BIGINT NOT NULL REFERENCES mega_mappage_map (no_mega_mappage_map) ON DELETE CASCADE,
    nom VARCHAR(200) NOT NULL,
    UNIQUE (no_mega_mappage_map, nom)
);
CREATE TABLE IF NOT EXISTS mega_mappage_item (
    no_mega_mappage_item BIGINT PRIMARY KEY,
    no_mega_mappage_category BIGINT NOT NULL REFERENCES mega_mappage_category (no_mega_mappage_category) ON DELETE CASCADE,
    no_interne BIGINT NOT NULL,
    no_externe VARCHAR(1000),
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    UNIQUE (no_mega_mappage_category, no_interne)
);
CREATE INDEX IF NOT EXISTS mega_mappage_item_externe ON mega_mappage_item (no_mega_mappage_category, no_externe);

-- =====================================================================================================================
-- Part 008: web orders (sydaZo.GestionCdes, GestionFP, Importation, TransportIntegration, FIAnet) : les commandes des clients
-- des sites (si_entcdecli, son adresse de livraison si_entcde_adr_liv, ses lignes si_ligcdecli par déclinaison et leurs
-- détails si_detcdecli par taille, ses règlements si_modreg), les colis (si_colis, si_colisdet), les transporteurs des
-- sites (si_transporteur) et leurs grilles de frais de port (si_grille_fports, paliers si_det_fports), les avis des
-- internautes (si_userrating). Le bloc « iCatalog sites » qui suit pose t_lastmodif et ses déclencheurs sur ces tables.
-- =====================================================================================================================
-- etat : sydaZo.GestionCdes.CdeClientState (40 : annulée ; les réservations ouvertes ont un état < 40) ; typecommande :
-- TypeCdeClient (0 commande internet, 1 réservation en magasin) ; code_ent : (compteur << 14) | NUR par type et par année
-- (AutoNumFacture) ; fianet_sac : FIAnet_SAC.CtrlState (1 demandé, 2 en cours, 3 erreur, 4 pas bon, 5 bon, 6 excellent) ;
-- flags : FlagsCdeCli (1 : confirmation demandée) ; date_cde_year : l'année de date_cde (unicité du code imprimable).
CREATE TABLE IF NOT EXISTS si_entcdecli (
    no_si_entcdecli BIGINT PRIMARY KEY,
    no_si_site BIGINT,
    no_magasin BIGINT,
    no_adresses BIGINT,
    no_membre BIGINT,
    no_profil BIGINT,
    no_si_entcde_adr_liv BIGINT,
    no_si_transporteur BIGINT,
    date_cde TIMESTAMP NOT NULL DEFAULT now(),
    date_cde_year INTEGER GENERATED ALWAYS AS (EXTRACT(YEAR FROM date_cde)::integer) STORED,
    etat INTEGER NOT NULL DEFAULT 0,
    typecommande INTEGER NOT NULL DEFAULT 0,
    code_ent BIGINT,
    no_external BIGINT NOT NULL DEFAULT 0,
    remise_client NUMERIC(14,4) NOT NULL DEFAULT 0,
    frais_de_port NUMERIC(14,4) NOT NULL DEFAULT 0,
    totalttc NUMERIC(14,4) NOT NULL DEFAULT 0,
    texte TEXT NOT NULL DEFAULT '',
    date_annulation TIMESTAMP,
    fianet_sac INTEGER NOT NULL DEFAULT 0,
    fianet_sac_info TEXT NOT NULL DEFAULT '',
    ip VARCHAR(64) NOT NULL DEFAULT '',
    flags INTEGER NOT NULL DEFAULT 0,
    tag VARCHAR(255) NOT NULL DEFAULT '',
    refrelais VARCHAR(100) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS si_entcdecli_etat ON si_entcdecli (typecommande, etat);
CREATE TABLE IF NOT EXISTS si_entcde_adr_liv (
    no_si_entcde_adr_liv BIGINT PRIMARY KEY,
    no_adresses BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now()
);
-- si_ligcdecli et si_detcdecli existent déjà (colonnes de liens de la partie 007) : leurs colonnes de commande.
ALTER TABLE si_ligcdecli ADD COLUMN IF NOT EXISTS no_si_entcdecli BIGINT;
ALTER TABLE si_ligcdecli ADD COLUMN IF NOT EXISTS codeligne BIGINT;
ALTER TABLE si_ligcdecli ADD COLUMN IF NOT EXISTS date_pre TIMESTAMP;
ALTER TABLE si_ligcdecli ADD COLUMN IF NOT EXISTS quarantaine INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_ligcdecli ADD COLUMN IF NOT EXISTS t_lastmodif TIMESTAMP NOT NULL DEFAULT now();
CREATE INDEX IF NOT EXISTS si_ligcdecli_cde ON si_ligcdecli (no_si_entcdecli);
-- statutvte : ralrifen_Ventes.StatutVte ; taxe1/taxe2 : coefficients (1,20 pour 20 %).
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS no_si_ligcdecli BIGINT;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS pvuttc NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS pvuttc_normal NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS qte_cde INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS qte_exp INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS qte_annul INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS taxe1 NUMERIC(10,4) NOT NULL DEFAULT 1;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS taxe2 NUMERIC(10,4) NOT NULL DEFAULT 1;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS date_pre TIMESTAMP;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS statutvte INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS quarantaine INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_detcdecli ADD COLUMN IF NOT EXISTS t_lastmodif TIMESTAMP NOT NULL DEFAULT now();
CREATE INDEX IF NOT EXISTS si_detcdecli_lig ON si_detcdecli (no_si_ligcdecli);
-- prisencompte : 1 quand le règlement est enregistré dans la vente du jour (tag ips:vte#<commande>;pay).
CREATE TABLE IF NOT EXISTS si_modreg (
    no_si_modreg BIGINT PRIMARY KEY,
    no_si_entcdecli BIGINT,
    no_reglement BIGINT,
    no_bon BIGINT,
    rg NUMERIC(14,4) NOT NULL DEFAULT 0,
    valeurdevise NUMERIC(14,4) NOT NULL DEFAULT 0,
    date_reg DATE NOT NULL DEFAULT current_date,
    transacid VARCHAR(255) NOT NULL DEFAULT '',
    prisencompte INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now()
);
-- no_ligvte : la vente « Expédition cde. internet n°… » du colis envoyé ; id_colis : le numéro du transporteur (Colissimo) ;
-- poids en grammes.
CREATE TABLE IF NOT EXISTS si_colis (
    no_si_colis BIGINT PRIMARY KEY,
    no_si_entcdecli BIGINT,
    no_profil BIGINT,
    no_adresses BIGINT,
    no_si_transporteur BIGINT,
    id_colis VARCHAR(100) NOT NULL DEFAULT '',
    no_ligvte BIGINT,
    date_envoi TIMESTAMP,
    date_recu TIMESTAMP,
    poids INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS si_colisdet (
    no_si_colisdet BIGINT PRIMARY KEY,
    no_si_colis BIGINT,
    no_si_detcdecli BIGINT,
    no_profil BIGINT,
    qte_liv INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now()
);
-- typetransporteur : sydaZo.Parametrage.TypeTransporteur (0 retrait en magasin, 1 Colissimo…) ; no_sous_famille : la
-- sous-famille des frais de port vendus ; webserviceparams : TransportIntegrationParams (XML) du service d'étiquettes.
CREATE TABLE IF NOT EXISTS si_transporteur (
    no_si_transporteur BIGINT PRIMARY KEY,
    no_si_site BIGINT,
    nom VARCHAR(255) NOT NULL DEFAULT '',
    description TEXT NOT NULL DEFAULT '',
    no_sous_famille BIGINT,
    typetransporteur INTEGER NOT NULL DEFAULT 0,
    webserviceparams TEXT NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now()
);
-- typepalier : sydaZo.GestionFP.TypePalier (0 quantité, 1 valeur, 2 encombrement) ; un palier vaut à partir de valeurpalier.
CREATE TABLE IF NOT EXISTS si_grille_fports (
    no_si_grille_fports BIGINT PRIMARY KEY,
    no_pays BIGINT,
    no_si_transporteur BIGINT,
    typepalier INTEGER NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS si_det_fports (
    no_si_det_fports BIGINT PRIMARY KEY,
    no_si_grille_fports BIGINT,
    valeurpalier INTEGER NOT NULL DEFAULT 0,
    montantfrais NUMERIC(14,4) NOT NULL DEFAULT 0,
    quarantaine INTEGER NOT NULL DEFAULT 0,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now()
);
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS no_si_site BIGINT;
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS no_membre BIGINT;
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS date_rating TIMESTAMP;
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS rate INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS libelle VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS avis TEXT NOT NULL DEFAULT '';
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS published INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS quarantaine INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_userrating ADD COLUMN IF NOT EXISTS t_lastmodif TIMESTAMP NOT NULL DEFAULT now();
-- Date de création de la famille d'un client (clients créés par les imports de ventes et les sites).
ALTER TABLE familleclient ADD COLUMN IF NOT EXISTS date_creation DATE;
-- Adresses des clients : leur membre, leur libellé (« Maison », « Bureau »), leur rôle (RepCommon.TypeAdresses) et une note.
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS no_membre BIGINT;
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS libelle VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS typeadresse INTEGER NOT NULL DEFAULT 0;
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS memo TEXT NOT NULL DEFAULT '';
-- L'adresse de facturation d'un client : celle de sa famille.
CREATE OR REPLACE VIEW _view_u_adresses_facturation AS
    SELECT m.no_membre, f.no_adresses FROM membre AS m JOIN familleclient AS f ON (f.no_familleclient = m.no_familleclient);
-- Pays : code ISO 3166 en minuscules (étiquettes Colissimo), expressions des numéros de ligne fixe et de mobile.
-- iso_3166a2 : le pays de codeiso (ce qui suit le tiret) ; la colonne des bases d'avant, lower(codeiso), est refaite.
DO $$ BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = 'pays'
               AND column_name = 'iso_3166a2' AND generation_expression NOT LIKE '%regexp_replace%') THEN
        ALTER TABLE pays DROP COLUMN iso_3166a2;
    END IF;
END $$;
ALTER TABLE pays ADD COLUMN IF NOT EXISTS iso_3166a2 VARCHAR(10) GENERATED ALWAYS AS (lower(regexp_replace(codeiso, '^.*-', ''))) STORED;
ALTER TABLE pays ADD COLUMN IF NOT EXISTS regex_tel1 VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE pays ADD COLUMN IF NOT EXISTS regex_portable VARCHAR(255) NOT NULL DEFAULT '';
UPDATE pays SET regex_tel1 = '^(\+33|0033|0)[1-59][0-9]{8}$', regex_portable = '^(\+33|0033|0)[67][0-9]{8}$'
    WHERE codeiso = 'fr-FR' AND regex_tel1 = '' AND regex_portable = '';
-- Code douanier (système harmonisé) des rayons, familles et sous-familles (déclaration CN23 des envois hors UE).
ALTER TABLE rayon ADD COLUMN IF NOT EXISTS hscode VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE famille ADD COLUMN IF NOT EXISTS hscode VARCHAR(20) NOT NULL DEFAULT '';
ALTER TABLE sous_famille ADD COLUMN IF NOT EXISTS hscode VARCHAR(20) NOT NULL DEFAULT '';
-- Libellé court des modes de règlement (mails et documents des commandes à distance).
ALTER TABLE reglement ADD COLUMN IF NOT EXISTS libellecourt VARCHAR(50) NOT NULL DEFAULT '';
-- Numéro de la transaction d'un règlement payé à distance.
ALTER TABLE modreg ADD COLUMN IF NOT EXISTS transacid VARCHAR(255) NOT NULL DEFAULT '';
-- Modes de règlement des ventes des commandes à distance : ep, l'acompte reçu (les règlements de la commande, portés au compte
-- du client) ; rp, sa reprise quand le colis est vendu ; ea, l'avoir d'un remboursement ; ia / ib, avoirs et bons d'achat repris
-- sur une commande (comportement Internet = 0x08000000) ; 32768 (2 << 14), le remboursement en espèces d'une commande annulée
-- (SOAPRequestCancelCde, règlement « rmb »). Flags : RepCommon.ComportementReglement.
INSERT INTO reglement (no_reglement, type_reg, libelle, flag, typereglement, ordre) VALUES
    (214 << 14, 'ep', 'Acompte commande à distance', 4 << 19, 0, 30),
    (215 << 14, 'rp', 'Reprise d''acompte commande à distance', 4 << 19, 0, 31),
    (216 << 14, 'ea', 'Avoir commande à distance', 1 << 19, 6, 32),
    (217 << 14, 'ia', 'Avoir (vente à distance)', (1 << 19) | 16 | 134217728, 6, 33),
    (218 << 14, 'ib', 'Bon d''achat (vente à distance)', (11 << 19) | 16 | 134217728, 8, 34),
    (2 << 14, 'rm', 'Remboursement commande à distance', 0, 1, 35)
ON CONFLICT DO NOTHING;
-- Part 011: pta, le prépaiement des commandes clients reprises en caisse (Ctrl+F5) : leurs règlements pas encore pris en compte
-- dans une vente (si_modreg.prisencompte = 0), portés par la vente qui livre la commande (OVentesNF525._PayementTypes.Pta).
INSERT INTO reglement (no_reglement, type_reg, libelle, flag, typereglement, ordre) VALUES
    (219 << 14, 'pta', 'Prépaiement commande client', 134217728, 0, 36)
ON CONFLICT DO NOTHING;
-- upper(date) : la date au format texte que lisent les commandes et les colis (UPPER(e.date_cde), upper(c.date_envoi)).
CREATE OR REPLACE FUNCTION upper(timestamp without time zone) RETURNS text AS $$
    SELECT to_char($1, 'YYYY-MM-DD HH24:MI:SS')
$$ LANGUAGE sql IMMUTABLE;

-- =====================================================================================================================
-- Part 008: iCatalog sites (sydaZo.GARLEVEX) : les sites web (si_site) et ce que leurs 44 « pushers » lisent pour les pousser au
-- serveur du site (protocole GARLEVEX) : chaque table lue porte t_lastmodif (date de dernière modification : les révisions
-- « <ticks>-<no> » du site), tenue par ralrifen_t_lastmodif, et chaque modification est signalée au serveur (ralrifen daemon) par
-- NOTIFY ralrifen_modif '<table>' : il invalide alors la propagation de la table (ipsPushToServer.Invalidate).
-- Ce bloc reste le DERNIER du fichier : il complète des tables que d'autres blocs créent (les commandes web de la partie 008,
-- les tables de la partie 007) ; ses ajouts aux tables qu'il ne crée pas ne s'appliquent qu'à celles qui existent.
-- =====================================================================================================================

-- Agrégat en tableau (ARRAY_ACCUM des versions de PostgreSQL antérieures à 8.4) ; une seule définition, quel que soit le bloc qui
-- la donne en premier.
DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_proc WHERE proname = 'array_accum') THEN
        CREATE AGGREGATE array_accum(anycompatible) (SFUNC = array_append, STYPE = anycompatiblearray, INITCOND = '{}');
    END IF;
END $$;
-- ADDSTR(a, séparateur, b) : a et b joints par le séparateur ; l'un vide ou NULL, l'autre seul ('' si les deux le sont).
CREATE OR REPLACE FUNCTION addstr(a TEXT, sep TEXT, b TEXT) RETURNS TEXT AS $$
    SELECT CASE WHEN COALESCE(a, '') = '' THEN COALESCE(b, '')
                WHEN COALESCE(b, '') = '' THEN a
                ELSE a || COALESCE(sep, '') || b END
$$ LANGUAGE sql IMMUTABLE;
-- ConvertToDate('aaaa-m-j') : la date, NULL si le texte n'en est pas une (29 février d'une année non bissextile…).
CREATE OR REPLACE FUNCTION converttodate(t TEXT) RETURNS DATE AS $$
BEGIN
    RETURN to_date(t, 'YYYY-MM-DD');
EXCEPTION WHEN OTHERS THEN
    RETURN NULL;
END
$$ LANGUAGE plpgsql IMMUTABLE;

-- Les sites web. site_type : 1 iCatalog (IPS, GARLEVEX), 2 PrestaShop (ConfigSiteInternet.SiteTypes). Un site iCatalog est connecté si
-- main_domain_name (hôte[:port][/chemin] de son serveur, ex. 127.0.0.1:7470) est donné et auth_id a au moins 16 caractères.
-- ips_sync : 0 à jour, 10 (totale) / 11 (données seules) resynchronisation demandée, 20+n préparée sur le site, 30+n en cours d'envoi.
-- stock_method : sydaZo.Parametrage.StockMethod ; stock_differe : 1 le stock des autres magasins est « différé » ;
-- flags : sydaZo.GestionCdes.Enums.FlagsConfigSite ; params (ConfigSite), payment_config (IPSPaymentConfig),
-- mails_template (ParametrageMails) : XML ; checkpoint : points de reprise (JSON) de l'envoi au module PrestashopPolarisLink (LinkApi).
CREATE TABLE IF NOT EXISTS si_site (
    no_si_site BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    site_type INTEGER NOT NULL DEFAULT 1,
    main_domain_name VARCHAR(255) NOT NULL DEFAULT '',
    auth_id VARCHAR(255) NOT NULL DEFAULT '',
    ips_sync INTEGER NOT NULL DEFAULT 0,
    title VARCHAR(255) NOT NULL DEFAULT '',
    description TEXT NOT NULL DEFAULT '',
    keywords TEXT NOT NULL DEFAULT '',
    contact_mail VARCHAR(255) NOT NULL DEFAULT '',
    no_magasin BIGINT,
    no_vendeur BIGINT,
    caisse INTEGER NOT NULL DEFAULT 1,
    no_profil BIGINT,
    no_typecarte BIGINT,
    stock_method INTEGER NOT NULL DEFAULT 0,
    stock_differe INTEGER NOT NULL DEFAULT 0,
    newproducts_days INTEGER NOT NULL DEFAULT 30,
    closed INTEGER NOT NULL DEFAULT 0,
    flags INTEGER NOT NULL DEFAULT 0,
    no_sequencephoto BIGINT,
    no_si_template BIGINT,
    params TEXT DEFAULT '',
    payment_config TEXT DEFAULT '',
    mails_template TEXT DEFAULT '',
    checkpoint TEXT,
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
ALTER TABLE si_site ADD COLUMN IF NOT EXISTS checkpoint TEXT;
-- Réglages XML vides par défaut : un site enregistré sans réglages a ceux par défaut (ConfigSiteInternet lit '' ainsi, NULL comme illisible).
ALTER TABLE si_site ALTER COLUMN params SET DEFAULT '';
ALTER TABLE si_site ALTER COLUMN payment_config SET DEFAULT '';
ALTER TABLE si_site ALTER COLUMN mails_template SET DEFAULT '';
-- Les thèmes graphiques des sites (path : le dossier du thème sur le serveur du site).
CREATE TABLE IF NOT EXISTS si_template (
    no_si_template BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    path VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Les gammes de prix proposées à la recherche sur un site.
CREATE TABLE IF NOT EXISTS si_gamme_prix (
    no_si_gamme_prix BIGINT PRIMARY KEY,
    no_si_site BIGINT NOT NULL,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    prixmini NUMERIC(14,4),
    prixmaxi NUMERIC(14,4),
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Les redirections permanentes (301) d'un site : anciennes adresses vers les nouvelles.
CREATE TABLE IF NOT EXISTS si_alias_redirection (
    no_si_alias_redirection BIGINT PRIMARY KEY,
    no_si_site BIGINT NOT NULL,
    url_source VARCHAR(1000) NOT NULL DEFAULT '',
    url_destination VARCHAR(1000) NOT NULL DEFAULT '',
    date_redirection TIMESTAMP NOT NULL DEFAULT now(),
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- Les groupes de mots clés (theme.no_groupetheme).
CREATE TABLE IF NOT EXISTS groupetheme (
    no_groupetheme BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    t_lastmodif TIMESTAMP NOT NULL DEFAULT now(),
    quarantaine INTEGER NOT NULL DEFAULT 0
);
ALTER TABLE theme ADD COLUMN IF NOT EXISTS no_groupetheme BIGINT;

-- Ce que chaque site publie des fiches (rangées si_<table> par site, tenues par les modules PMSi* : libellé, textes, adresse
-- « smart_url », photos propres au site, ordre, publication). Une par (site, enregistrement) : ipsSite.CopySite y écrit par cette clé.
DO $$
DECLARE t TEXT;
BEGIN
    FOREACH t IN ARRAY ARRAY['marque', 'magasin', 'categorie1', 'categorie2', 'categorie3', 'categorie4', 'niveau1', 'niveau2', 'niveau3',
                             'niveau4', 'rayon', 'famille', 'sous_famille', 'theme', 'modele', 'critmod'] LOOP
        EXECUTE format('CREATE TABLE IF NOT EXISTS si_%1$s (no_si_%1$s BIGINT PRIMARY KEY, no_%1$s BIGINT)', t);
        EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS no_si_site BIGINT', t);
        EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS libelle VARCHAR(255) NOT NULL DEFAULT ''''', t);
        EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS description TEXT NOT NULL DEFAULT ''''', t);
        EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS summary TEXT NOT NULL DEFAULT ''''', t);
        IF t NOT IN ('magasin', 'niveau1', 'niveau2', 'niveau3', 'niveau4', 'modele', 'critmod') THEN
            EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS smart_url VARCHAR(255) NOT NULL DEFAULT ''''', t);
        END IF;
        IF t NOT IN ('niveau1', 'niveau2', 'niveau3', 'niveau4', 'modele', 'critmod') THEN
            EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS no_sequencephoto BIGINT', t);
        END IF;
        IF t IN ('rayon', 'famille', 'sous_famille') THEN
            EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS ordre INTEGER NOT NULL DEFAULT 0', t);
        END IF;
        IF t IN ('magasin', 'critmod') THEN
            EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS published INTEGER NOT NULL DEFAULT 0', t);
        END IF;
        EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS t_lastmodif TIMESTAMP NOT NULL DEFAULT now()', t);
        EXECUTE format('ALTER TABLE si_%1$s ADD COLUMN IF NOT EXISTS quarantaine INTEGER NOT NULL DEFAULT 0', t);
        IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = format('si_%s_site_unique', t)) THEN
            EXECUTE format('ALTER TABLE si_%1$s ADD CONSTRAINT si_%1$s_site_unique UNIQUE (no_si_site, no_%1$s)', t);
        END IF;
    END LOOP;
END $$;
-- Une déclinaison prend ses photos de critmod, pas du site (« SELECT no_sequencephoto FROM critmod LEFT JOIN si_critmod » des
-- exportateurs) : la colonne qu'une version antérieure de ce bloc lui avait donnée est retirée (de même pour modèles et niveaux).
ALTER TABLE si_critmod DROP COLUMN IF EXISTS no_sequencephoto;
ALTER TABLE si_modele DROP COLUMN IF EXISTS no_sequencephoto;
DO $$ DECLARE t TEXT; BEGIN
    FOREACH t IN ARRAY ARRAY['si_niveau1', 'si_niveau2', 'si_niveau3', 'si_niveau4'] LOOP
        EXECUTE format('ALTER TABLE %1$s DROP COLUMN IF EXISTS no_sequencephoto', t);
    END LOOP;
END $$;
ALTER TABLE si_marque ADD COLUMN IF NOT EXISTS description2 TEXT;
ALTER TABLE si_modele ADD COLUMN IF NOT EXISTS home_rating INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_modele ADD COLUMN IF NOT EXISTS user_rating INTEGER NOT NULL DEFAULT 0;
-- Nom générique et code couleur d'une valeur de déclinaison sur le site (PMSiNiveau).
DO $$
DECLARE t TEXT;
BEGIN
    FOREACH t IN ARRAY ARRAY['si_niveau1', 'si_niveau2', 'si_niveau3', 'si_niveau4'] LOOP
        EXECUTE format('ALTER TABLE %1$s ADD COLUMN IF NOT EXISTS generic_name VARCHAR(255) NOT NULL DEFAULT ''''', t);
        EXECUTE format('ALTER TABLE %1$s ADD COLUMN IF NOT EXISTS code_couleur VARCHAR(20) NOT NULL DEFAULT ''''', t);
    END LOOP;
END $$;
-- si_critmod.flags : sydaZo.PluginMetier.SICritmodFlags (1 : toujours en stock) ; nb_visits : visites comptées par le site.
ALTER TABLE si_critmod ADD COLUMN IF NOT EXISTS flags INTEGER NOT NULL DEFAULT 0;
ALTER TABLE si_critmod ADD COLUMN IF NOT EXISTS date_first_publish TIMESTAMP;
ALTER TABLE si_critmod ADD COLUMN IF NOT EXISTS new_until TIMESTAMP;
ALTER TABLE si_critmod ADD COLUMN IF NOT EXISTS nb_visits INTEGER NOT NULL DEFAULT 0;

-- Colonnes que les pushers lisent sur des tables d'autres parties, sous le nom que le site leur connaît.
-- Client : mot de passe du compte web, flag (1 : accepte la lettre d'information) ; famille : magasin du client.
ALTER TABLE membre ADD COLUMN IF NOT EXISTS motdepasse VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE membre ADD COLUMN IF NOT EXISTS flag INTEGER NOT NULL DEFAULT 0;
ALTER TABLE familleclient ADD COLUMN IF NOT EXISTS no_magasin BIGINT;
-- Adresse : son membre et son libellé (« Domicile », « Bureau »…), sous lesquels le site la connaît.
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS no_membre BIGINT;
ALTER TABLE adresses ADD COLUMN IF NOT EXISTS libelle VARCHAR(255) NOT NULL DEFAULT '';
-- Bon : libellé et drapeaux montrés sur le site.
ALTER TABLE bon ADD COLUMN IF NOT EXISTS libelle VARCHAR(255) NOT NULL DEFAULT '';
ALTER TABLE bon ADD COLUMN IF NOT EXISTS flag INTEGER NOT NULL DEFAULT 0;
-- Type de carte : ses options en XML (RepCommon.Tools.SerialiseurOption), tirées de son action : une carte de remise (actioncarte 2)
-- a l'option TRemise de son pourcentage p100.
ALTER TABLE typecarte ADD COLUMN IF NOT EXISTS paramobject TEXT GENERATED ALWAYS AS (
    CASE WHEN actioncarte = 2 THEN '<SerialiseurOption xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"><OptionCarte xsi:type="TRemise">'
        || '<PourcentageDefaut>' || p100::TEXT || '</PourcentageDefaut><ForcerPourcentageDefaut>false</ForcerPourcentageDefaut></OptionCarte></SerialiseurOption>'
    END) STORED;
-- Les magasins où vaut un type de carte (typecarte.magasins : numéros séparés par des virgules, '' : tous).
CREATE OR REPLACE VIEW cartemagasin AS
    SELECT t.no_typecarte, m.no_magasin
    FROM typecarte AS t JOIN magasin AS m
        ON (btrim(t.magasins) = '' OR m.no_magasin::TEXT = ANY (string_to_array(replace(t.magasins, ' ', ''), ',')));
-- Le code (table code) d'une carte : celui qui porte son numéro (carte.code).
CREATE OR REPLACE VIEW codecarte AS
    SELECT c.no_carte, co.no_code FROM carte AS c JOIN code AS co ON (co.code = c.code AND c.code <> '');

-- Valeurs lues par les pushers sous un autre nom que celui de la colonne qui les tient : fonctions sur la ligne, que PostgreSQL
-- appelle pour t.<nom> quand la table n'a pas de colonne de ce nom (notation fonctionnelle des attributs).
CREATE OR REPLACE FUNCTION nom(sequencephoto) RETURNS VARCHAR AS $$ SELECT $1.libelle $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION nom(marque) RETURNS VARCHAR AS $$ SELECT $1.libelle $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION code_rayon(rayon) RETURNS VARCHAR AS $$ SELECT $1.code_rfs $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION code_rf(famille) RETURNS VARCHAR AS $$ SELECT $1.code_rfs $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION code_famille(famille) RETURNS VARCHAR AS $$ SELECT $1.code_rfs $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION code_sous_famille(sous_famille) RETURNS VARCHAR AS $$ SELECT $1.code_rfs $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION tel1(membre) RETURNS VARCHAR AS $$ SELECT $1.tel $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION pourcentage(bon) RETURNS NUMERIC AS $$ SELECT $1.p100 $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION p_rem(carte) RETURNS NUMERIC AS $$ SELECT $1.premise $$ LANGUAGE sql STABLE;
-- (Le contenu d'une photo, en Base64, est la colonne photo.data de la partie 009, lue telle quelle par le pusher des photos.)
DROP FUNCTION IF EXISTS data(photo);

-- Date de dernière modification (révision GARLEVEX) des tables que les pushers lisent, et signal de modification au serveur.
CREATE OR REPLACE FUNCTION ralrifen_notifie_modif() RETURNS trigger AS $$
BEGIN
    PERFORM pg_notify('ralrifen_modif', TG_TABLE_NAME);
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DO $$
DECLARE t TEXT;
BEGIN
    FOREACH t IN ARRAY ARRAY['pays', 'photo', 'sequencephoto', 'listesequencephoto', 'magasin', 'collection', 'categorie1', 'categorie2',
                             'categorie3', 'categorie4', 'rayon', 'famille', 'sous_famille', 'marque', 'groupetheme', 'theme', 'thememodele',
                             'modele', 'niveau1', 'niveau2', 'niveau3', 'niveau4', 'critmod', 'grille_taille', 'libtaille', 'article',
                             'soldeentete', 'soldemagasin', 'soldeprix', 'membre', 'familleclient', 'typecarte', 'carte', 'adresses', 'bon',
                             'si_site', 'si_gamme_prix', 'si_alias_redirection',
                             'si_marque', 'si_magasin', 'si_categorie1', 'si_categorie2', 'si_categorie3', 'si_categorie4', 'si_niveau1',
                             'si_niveau2', 'si_niveau3', 'si_niveau4', 'si_rayon', 'si_famille', 'si_sous_famille', 'si_theme', 'si_modele',
                             'si_critmod',
                             'si_transporteur', 'si_entcdecli', 'si_entcde_adr_liv', 'si_ligcdecli', 'si_detcdecli', 'si_modreg', 'si_colis',
                             'si_colisdet', 'si_grille_fports', 'si_det_fports', 'si_userrating'] LOOP
        CONTINUE WHEN to_regclass(t) IS NULL;
        EXECUTE format('ALTER TABLE %1$s ADD COLUMN IF NOT EXISTS t_lastmodif TIMESTAMP NOT NULL DEFAULT now()', t);
        IF t <> 'soldeentete' THEN
            EXECUTE format('DROP TRIGGER IF EXISTS %1$s_lastmodif ON %1$s', t);
            EXECUTE format('CREATE TRIGGER %1$s_lastmodif BEFORE UPDATE ON %1$s FOR EACH ROW EXECUTE FUNCTION ralrifen_t_lastmodif()', t);
        END IF;
        EXECUTE format('DROP TRIGGER IF EXISTS %1$s_notifie ON %1$s', t);
        EXECUTE format('CREATE TRIGGER %1$s_notifie AFTER INSERT OR UPDATE OR DELETE ON %1$s FOR EACH STATEMENT EXECUTE FUNCTION ralrifen_notifie_modif()', t);
    END LOOP;
END $$;

-- Part 003: Ralvemex (evleNex) : fichiers « SED » échangés avec l'entrepôt Ralvemex (TacheRalvemex exporte articles DA,
-- commandes fournisseurs DR, transferts et commandes clients DO ; TacheRalvemexImport relit les expéditions DX).
-- Étiquette d'une commande fournisseur exportée (« c<no_entcde> »), comme mvtmagasin.tag (« t<no_mvtmagasin + 1000> ») :
-- un document étiqueté n'est réexporté que si sa date est à plus de NJour jours.
ALTER TABLE entcde ADD COLUMN IF NOT EXISTS tag VARCHAR(255) NOT NULL DEFAULT '';
-- (Les fichiers DX traités sont notés dans filecontrol avec le type 0 : table de la partie 009 ; l'agrégat array_accum est défini
-- avec les tables des sites iCatalog.)

-- Part 006: place de marché Jalrelix (galreTo) : la tâche « MarketPlace Jalrelix » importe les commandes de la place de marché
-- comme ventes (entvte/ligvte, étiquette « MarketPlace : <id> »), publie magasins, société et stock (article.t_lastmodif).
-- Date de début d'une collection : les commandes fournisseurs importées vont à la prochaine collection qui commence.
ALTER TABLE collection ADD COLUMN IF NOT EXISTS date_debut DATE;

-- Part 009: Référencier (mellaNia) : les paramétrages d'importation des fournisseurs (param_referencier.donneexml : colonnes et
-- options de chaque genre de fichier), les correspondances de leurs codes avec les numéros de la base (ref_* : un code sans
-- numéro attend que l'utilisateur le lui donne), les fichiers déjà importés (filecontrol : empreinte MD5, taille, genre ; 003
-- y note ses fichiers DX avec le genre 0), les grilles de colis, et les colonnes que les importations écrivent.
CREATE TABLE IF NOT EXISTS param_referencier (
    no_param_referencier BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    no_fournisseur BIGINT,
    donneexml TEXT NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS filecontrol (
    no_filecontrol BIGINT PRIMARY KEY,
    md5 VARCHAR(32) NOT NULL,
    size BIGINT NOT NULL,
    type INTEGER NOT NULL DEFAULT 0,
    date_import TIMESTAMP NOT NULL DEFAULT now(),
    UNIQUE (md5, size, type)
);
DO $$
DECLARE t TEXT;
BEGIN
    -- Correspondances code du fournisseur → numéro (NULL : à donner), une par code et par paramétrage.
    FOREACH t IN ARRAY ARRAY['sous_famille', 'marque', 'collection', 'saison', 'magasin', 'niveau1', 'niveau2', 'niveau3', 'niveau4',
                             'categorie1', 'categorie2', 'categorie3', 'categorie4'] LOOP
        EXECUTE format('CREATE TABLE IF NOT EXISTS ref_%1$s (no_ref_%1$s BIGINT PRIMARY KEY, no_%1$s BIGINT)', t);
        EXECUTE format('ALTER TABLE ref_%1$s ADD COLUMN IF NOT EXISTS code_%1$s VARCHAR(50) NOT NULL DEFAULT %2$L', t, '');
        EXECUTE format('ALTER TABLE ref_%1$s ADD COLUMN IF NOT EXISTS no_param_referencier BIGINT', t);
        EXECUTE format('ALTER TABLE ref_%1$s ADD COLUMN IF NOT EXISTS quarantaine INTEGER NOT NULL DEFAULT 0', t);
        EXECUTE format('CREATE UNIQUE INDEX IF NOT EXISTS ref_%1$s_code ON ref_%1$s (code_%1$s, no_param_referencier)', t);
    END LOOP;
END $$;
-- Tailles : le code du fournisseur (« grille-taille » avec Code_Grille) donne le libellé de la taille.
CREATE TABLE IF NOT EXISTS ref_taille (
    no_ref_taille BIGINT PRIMARY KEY,
    code_taille VARCHAR(50) NOT NULL DEFAULT '',
    libtaille VARCHAR(100),
    no_param_referencier BIGINT,
    quarantaine INTEGER NOT NULL DEFAULT 0,
    UNIQUE (code_taille, no_param_referencier)
);
-- Les modèles créés dans la sous-famille par défaut, liés au code de sous-famille du fournisseur qui n'avait pas de correspondance.
CREATE TABLE IF NOT EXISTS ref_rfs_modele (
    no_ref_sous_famille BIGINT NOT NULL,
    no_modele BIGINT NOT NULL
);
CREATE TABLE IF NOT EXISTS colisgrille (
    no_colisgrille BIGINT PRIMARY KEY,
    libelle VARCHAR(255) NOT NULL DEFAULT '',
    quarantaine INTEGER NOT NULL DEFAULT 0
);
-- L'image des photos, en base64 (MetierSequencePhoto, tâches de photos).
ALTER TABLE photo ADD COLUMN IF NOT EXISTS data TEXT NOT NULL DEFAULT '';
ALTER TABLE sous_famille ADD COLUMN IF NOT EXISTS no_etiquette BIGINT;
-- Bons et commandes importés avec une seconde monnaie (prix du fichier) ; action : commande modifiée par une importation.
ALTER TABLE entmvt ADD COLUMN IF NOT EXISTS no_double_monnaie BIGINT;
ALTER TABLE detmvt ADD COLUMN IF NOT EXISTS pv2 NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE entcde ADD COLUMN IF NOT EXISTS multi BOOLEAN NOT NULL DEFAULT FALSE;
ALTER TABLE entcde ADD COLUMN IF NOT EXISTS parite NUMERIC(18,8) NOT NULL DEFAULT 1;
ALTER TABLE entcde ADD COLUMN IF NOT EXISTS no_double_monnaie BIGINT;
ALTER TABLE entcde ADD COLUMN IF NOT EXISTS action BOOLEAN NOT NULL DEFAULT FALSE;
ALTER TABLE detcde ADD COLUMN IF NOT EXISTS pa2 NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE detcde ADD COLUMN IF NOT EXISTS pa_hc2 NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE detcde ADD COLUMN IF NOT EXISTS pv2 NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE pamonnaies ADD COLUMN IF NOT EXISTS pa_hc NUMERIC(14,4) NOT NULL DEFAULT 0;
ALTER TABLE pamonnaies ADD COLUMN IF NOT EXISTS pamodif NUMERIC(14,4) NOT NULL DEFAULT 0;
CREATE UNIQUE INDEX IF NOT EXISTS pamonnaies_article ON pamonnaies (no_article, no_monnaies);
ALTER TABLE familleclient ADD COLUMN IF NOT EXISTS date_creation DATE;
-- Réception sur commande : la quantité livrée d'un détail de commande (detcde.qt_liv) suit les détails de réception qui le
-- désignent (detmvt.no_detcde), comme l'importation des réceptions sur commande le suppose pour répartir les quantités reçues.
CREATE OR REPLACE FUNCTION ralrifen_detmvt_detcde() RETURNS trigger AS $$
BEGIN
    IF TG_OP <> 'INSERT' AND OLD.no_detcde IS NOT NULL AND OLD.qt_liv <> 0 THEN
        UPDATE detcde SET qt_liv = qt_liv - OLD.qt_liv WHERE no_detcde = OLD.no_detcde;
    END IF;
    IF TG_OP <> 'DELETE' AND NEW.no_detcde IS NOT NULL AND NEW.qt_liv <> 0 THEN
        UPDATE detcde SET qt_liv = qt_liv + NEW.qt_liv WHERE no_detcde = NEW.no_detcde;
    END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS detmvt_detcde ON detmvt;
CREATE TRIGGER detmvt_detcde AFTER INSERT OR DELETE OR UPDATE OF qt_liv, no_detcde ON detmvt FOR EACH ROW EXECUTE FUNCTION ralrifen_detmvt_detcde();

-- Part 005: e-commerce site screens (iCatalog.*) : les écrans des sites (WebsitesList, WebsiteModif, WebsitePrestaShop, l'onglet
-- Internet des magasins) lisent et écrivent si_site, si_template, si_magasin, sequencephoto/listesequencephoto/photo (parties 007
-- et 008) ; ils y ajoutent la langue d'un site : son code ISO 639-1 (iCatalog.ManageWebsites.CodeISO : fr, en, de…).
ALTER TABLE si_site ADD COLUMN IF NOT EXISTS code_iso VARCHAR(5) NOT NULL DEFAULT 'fr';
