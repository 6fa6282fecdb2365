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
