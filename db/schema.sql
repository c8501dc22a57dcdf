-- Tables and function that src/LoginForm.cs and src/Program.cs use. Loaded by db/setup.sh; safe to load again.
CREATE EXTENSION IF NOT EXISTS pgcrypto;

-- password holds a bcrypt hash: crypt('secret', gen_salt('bf')); LoginForm checks it with crypt().
CREATE TABLE IF NOT EXISTS users (
    login text PRIMARY KEY,
    password text NOT NULL,
    role text NOT NULL
);
-- Hashes the passwords that earlier setups kept as plain text.
UPDATE users SET password = crypt(password, gen_salt('bf')) WHERE password NOT LIKE '$2a$%';

CREATE TABLE IF NOT EXISTS klient (
    id_klienta serial PRIMARY KEY,
    adres text,
    nomer_telefona text,
    gorod text
);

CREATE TABLE IF NOT EXISTS marka (
    id_marki serial PRIMARY KEY,
    nazvanie_marki text NOT NULL
);

CREATE TABLE IF NOT EXISTS prodazha (
    id_prodazhi serial PRIMARY KEY,
    id_klienta integer REFERENCES klient,
    id_marki integer REFERENCES marka,
    data_prodazhi date
);

-- RunProc sends the brand as text and both dates as timestamp.
CREATE OR REPLACE FUNCTION GetCitiesByMarkAndPeriod(p_marka text, p_ot timestamp, p_do timestamp)
RETURNS TABLE (gorod text) AS $$
    SELECT DISTINCT k.gorod
    FROM prodazha p
    JOIN klient k ON k.id_klienta = p.id_klienta
    JOIN marka m ON m.id_marki = p.id_marki
    WHERE m.nazvanie_marki = p_marka
      AND p.data_prodazhi BETWEEN p_ot::date AND p_do::date
    ORDER BY k.gorod;
$$ LANGUAGE sql STABLE;
