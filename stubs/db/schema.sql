-- Stand-in for the host program's PostgreSQL database: the tables that the plug-ins' own SQL
-- names and those that the host stand-in (stubs/HostLibraries) reads and writes.

-- Doctors (the host's users).
CREATE TABLE utenti (
    id               text PRIMARY KEY,
    username         text NOT NULL,
    password         text NOT NULL,
    nome             text,
    cognome          text,
    codice_fiscale   text,
    codice_asl       text,
    codice_regione   text,
    codice_regionale text,
    contratto        text NOT NULL DEFAULT 'MMG',
    email            text,
    codice_distretto text
);

-- Projects (integrations) active for a doctor.
CREATE TABLE progetti_attivi (
    userid   text NOT NULL REFERENCES utenti(id),
    progetto text NOT NULL,
    PRIMARY KEY (userid, progetto)
);

CREATE TABLE pazienti (
    codice          text PRIMARY KEY,
    nome            text,
    cognome         text,
    codice_fiscale  text,
    nascita         date,
    sesso           char(1),
    comune_nascita  text,
    telefono        text,
    decesso         date,
    pa_convenzione  char(1) DEFAULT 'S',
    convenzione     text DEFAULT 'T00'
);

-- The patient's GP (pa_medi) and contacts.
CREATE TABLE nos_002 (
    codice     text PRIMARY KEY REFERENCES pazienti(codice),
    pa_medi    text REFERENCES utenti(id),
    pa_tel     text,
    email      text,
    tel_cell   text,
    pa_drevoca date
);

CREATE TABLE cart_virtual (
    codice         text,
    rowid          text,
    virtual_id     text,
    virtual_sub_id text,
    item_id        text,
    valore         text
);

-- Documents and JSON data kept for a patient.
CREATE TABLE cart_immagini (
    codice            text NOT NULL,
    userid            text,
    rowid             text NOT NULL,
    pagina            int NOT NULL DEFAULT 0,
    tipo              text,
    testo             text,
    data_ins          timestamp,
    data_agg          timestamp,
    riferimento       text,
    nome_file         text,
    full_path         text,
    nome_directory    text,
    annotazione       text,
    PRIMARY KEY (codice, rowid, pagina, tipo)
);

CREATE TABLE tbl_attributi (
    oid         serial PRIMARY KEY,
    tabella     text,
    attributo   text,
    regione     text,
    codice      text,
    valore      text,
    descrizione text
);

CREATE TABLE autorizzazioni (
    tipo     text,
    codice   text,
    userid   text,
    attivata text
);

CREATE TABLE user_opzioni (
    userid  text,
    opzione text,
    valore  text
);

CREATE TABLE pd_assistito_cittadino (
    uuid_assistito_cittadino text PRIMARY KEY,
    ultimo_medico            text,
    codice_fiscale           text
);

-- The host's outgoing queue (patient summaries and other documents sent for the doctor).
CREATE TABLE app_queue_c (
    q_id              serial PRIMARY KEY,
    q_userid          text NOT NULL,
    date_ins          timestamp NOT NULL,
    q_project_name    text,
    q_cerificate_name text,
    q_data_send       text,
    q_status          char(1),
    q_response        text
);

-- Vaccinations recorded by the doctors.
CREATE TABLE vaccini (
    id                        text PRIMARY KEY,
    codice                    text NOT NULL REFERENCES pazienti(codice),
    userid                    text REFERENCES utenti(id),
    medico_responsabile       text,
    id_esterno                text,
    codice_invio              text,
    codice_vaccino            text,
    nome                      text,
    descrizione               text,
    data_esecuzione           timestamp,
    lotto                     text,
    lotto_scadenza            date,
    luogo                     text,
    codice_istat_luogo        text,
    codice_distretto_luogo    text,
    codice_pip                text,
    codice_codifa             text,
    codice_cat_rischio        text,
    sito_inoculo              text,
    via_somministrazione      text,
    campagna_vaccinale        boolean,
    percorso_vaccinale        boolean,
    oscurato                  boolean,
    fornito_da_asl            boolean,
    gravidanza                text,
    pregresso_covid           text,
    tampone_covid             text,
    motivo_vaccinazione       text
);

-- Services (PPIP) performed by the doctors; stato keeps the outcome of their reporting.
CREATE TABLE ppip (
    id               text PRIMARY KEY,
    codice           text NOT NULL REFERENCES pazienti(codice),
    esecutore        text REFERENCES utenti(id),
    id_prestazione   text,
    descrizione      text,
    data_effettuazione timestamp,
    nota             text,
    stato            text,
    tipo_contatto    text
);

-- Doctors whose data the host synchronises, and the synchronisation requests.
CREATE TABLE sync_abilitati (
    userid text PRIMARY KEY
);

CREATE TABLE sync_queue (
    id       serial PRIMARY KEY,
    userid   text NOT NULL,
    data_ins timestamp NOT NULL DEFAULT now()
);
