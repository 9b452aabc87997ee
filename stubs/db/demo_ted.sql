-- Demo data of the TelbeliaEdotto job: a GP of ASL 160116 (district 3), three of his patients and his
-- PPIP services and home accesses of the previous month. The plans (PAI) of the district are in the
-- SistTelbelia stand-in's store (stubs/SistTelbelia/PaiStore.cs).
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, codice_asl, codice_regione, codice_regionale, contratto, email, codice_distretto) VALUES
 ('DRED', 'bianco', 'demo', 'GIUSEPPE', 'BIANCO', 'BNCGPP62C10A662Y', '116', '160', '777001', 'MMG', 'giuseppe.bianco@example.org', '3');

INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES
 ('PE01', 'ANNA',  'ESPOSITO', 'SPSNNA40A41A662B', '1940-01-01', 'F', 'BARI', '0801234567'),
 ('PE02', 'MARCO', 'RUSSO',    'RSSMRC55B10A662Q', '1955-02-10', 'M', 'BARI', '0807654321'),
 ('PE03', 'ELENA', 'COLOMBO',  'CLMLNE38D50A662K', '1938-04-10', 'F', 'BARI', '0801112223');

INSERT INTO nos_002 (codice, pa_medi, pa_tel) VALUES
 ('PE01', 'DRED', '0801234567'),
 ('PE02', 'DRED', '0807654321'),
 ('PE03', 'DRED', '0801112223');

-- Stato: empty = never reported, "<OK>" = reported, "<KO>" = the last send failed. TED09, done on the
-- last day of the month before, is not in the previous month's list.
INSERT INTO ppip (id, codice, esecutore, id_prestazione, descrizione, data_effettuazione, nota, stato) VALUES
 ('TED01', 'PE02', 'DRED', '0000001', 'PRIMA MEDICAZIONE',        date_trunc('month', current_date) - interval '1 month' + interval '2 days 10 hours', NULL, NULL),
 ('TED02', 'PE02', 'DRED', '0000001', 'PRIMA MEDICAZIONE',        date_trunc('month', current_date) - interval '1 month' + interval '2 days 10 hours 30 minutes', NULL, NULL),
 ('TED03', 'PE02', 'DRED', '0000018', 'VACCINAZIONE ANTIPNEUMOCOCCICA', date_trunc('month', current_date) - interval '1 month' + interval '4 days 11 hours', NULL, NULL),
 ('TED04', 'PE01', 'DRED', '0000013', 'TAMPONE FARINGEO',         date_trunc('month', current_date) - interval '1 month' + interval '6 days 9 hours', NULL, '10-01-25 10:00:00<OK>'),
 ('TED05', 'PE01', 'DRED', '0000024', 'ACCESSO DOMICILIARE ADI',  date_trunc('month', current_date) - interval '1 month' + interval '7 days 9 hours 30 minutes', 'Controllo parametri', NULL),
 ('TED06', 'PE03', 'DRED', '0000024', 'ACCESSO DOMICILIARE ADI',  date_trunc('month', current_date) - interval '1 month' + interval '8 days 16 hours', NULL, NULL),
 ('TED07', 'PE01', 'DRED', '0000003', 'SUCCESSIVE MEDICAZIONI',   date_trunc('month', current_date) - interval '1 month' + interval '9 days 10 hours', NULL, '10-01-25 10:00:00<KO>Servizio non disponibile'),
 ('TED08', 'PE02', 'DRED', '0000099', 'ECG IN STUDIO',            date_trunc('month', current_date) - interval '1 month' + interval '10 days 12 hours', NULL, NULL),
 ('TED09', 'PE03', 'DRED', '0000013', 'TAMPONE FARINGEO',         date_trunc('month', current_date) - interval '1 month' - interval '14 hours', NULL, NULL);
