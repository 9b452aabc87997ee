-- Stand-in for the host database tables of the rapid-test jobs (TestRapidiCovidPlugin,
-- TestRapidiCovidCampaniaPlugin): the tests the doctors record, and the doctors' credentials for
-- the national and regional services, which the host keeps.

-- Tests (exams) recorded in the patient's chart: the host's cart_accert. risultato_fuori_norma is
-- the result code ('1' positive), valore_normale the free text of the normal value.
CREATE TABLE cart_accert (
    id                    text PRIMARY KEY,
    codice                text NOT NULL,
    userid                text,
    codice_accertamento   text,
    data_registrazione    timestamp,
    valore_normale        text,
    risultato_fuori_norma text
);

-- The doctors' credentials for a service ("sogei", "LAZIO"); bloccata when the service refused them.
CREATE TABLE credenziali_servizi (
    userid   text NOT NULL,
    servizio text NOT NULL,
    username text,
    password text,
    pincode  text,
    bloccata boolean NOT NULL DEFAULT false,
    PRIMARY KEY (userid, servizio)
);
