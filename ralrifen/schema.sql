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
