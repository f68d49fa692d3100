-- Stand-in for the notebook server's database: the person table and enperson.start_connection that
-- Authenticator.ValidatePerson calls. stubs/start-services loads it afresh as the postgres user.
DROP DATABASE IF EXISTS enotebook WITH (FORCE);
DROP ROLE IF EXISTS enotebook;
CREATE ROLE enotebook LOGIN PASSWORD 'notebook';
CREATE DATABASE enotebook OWNER enotebook;
\connect enotebook
SET ROLE enotebook;

CREATE SCHEMA enperson;
CREATE TABLE enperson.person (
    person_key integer PRIMARY KEY,
    user_name text NOT NULL UNIQUE,
    home_collection_key integer NOT NULL,
    is_administrator integer NOT NULL DEFAULT 0
);
INSERT INTO enperson.person VALUES (1, 'enotebook', 100, 1), (2, 'alice', 200, 0);

CREATE FUNCTION enperson.start_connection("userNameIn" text, OUT "personKey" integer,
    OUT "homeCollectionKey" integer, OUT "isAdministrator" integer) AS $$
BEGIN
    SELECT person_key, home_collection_key, is_administrator INTO "personKey", "homeCollectionKey", "isAdministrator"
        FROM enperson.person WHERE lower(user_name) = lower("userNameIn");
    IF NOT FOUND THEN
        RAISE EXCEPTION 'No such user: %', "userNameIn";
    END IF;
END
$$ LANGUAGE plpgsql;
