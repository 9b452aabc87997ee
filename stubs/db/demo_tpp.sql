-- Demo data of the TornerixPIPP job ("Invio PPIP"): a doctor of ASL 201 (Tuscany) with the project
-- integrazione_fi_asl10 and a contract that is not MMG (DRTX), an MMG doctor with the same project
-- (DRTM, refused), two patients of DRTX and their PPIP services. The reporting month is the current
-- one from the 5th, the previous one before: date_trunc('month', current_date - 4).
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, codice_asl, codice_regione, codice_regionale, contratto, email, codice_distretto) VALUES
 ('DRTX', 'gallo.tpp', 'demo', 'LAURA', 'GALLO', 'GLLLRA70D50D612X', '201', '090', '901201', 'MedicoMmg', 'laura.gallo@example.org', '10'),
 ('DRTM', 'conti.tpp', 'demo', 'FABIO', 'CONTI', 'CNTFBA66L12D612R', '201', '090', '901202', 'MMG', 'fabio.conti@example.org', '10');

INSERT INTO progetti_attivi (userid, progetto) VALUES ('DRTX', 'integrazione_fi_asl10'), ('DRTM', 'integrazione_fi_asl10');

INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES
 ('PTX1', 'MARCO', 'FERRARI', 'FRRMRC75E12D612T', '1975-05-12', 'M', 'FIRENZE', '055123456'),
 ('PTX2', 'ELENA', 'COSTA',   'CSTLNE90H52D612W', '1990-06-12', 'F', 'FIRENZE', '055654321');

INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES
 ('PTX1', 'DRTX', '055123456', 'marco.ferrari@example.org', '3471234567'),
 ('PTX2', 'DRTX', '055654321', NULL, '3477654321');

-- In the reporting month: ECG, SPIRO and MEDIC are mapped for ASL 201 and type M; BIL only for a
-- pediatrician (P), TAO only in ASL 202; TPP06 was done by DR01 (a substitute), not by DRTX.
-- TPP07, in the month before, lacks the contact type that the receiver requires.
INSERT INTO ppip (id, codice, esecutore, id_prestazione, descrizione, data_effettuazione, nota, stato, tipo_contatto) VALUES
 ('TPP01', 'PTX1', 'DRTX', 'ECG',   'Elettrocardiogramma',  date_trunc('month', current_date - 4) + interval '10 hours', NULL, NULL, 'A'),
 ('TPP02', 'PTX1', 'DRTX', 'SPIRO', 'Spirometria',          date_trunc('month', current_date - 4) + interval '1 day 10 hours', 'Controllo BPCO', NULL, 'A'),
 ('TPP03', 'PTX2', 'DRTX', 'MEDIC', 'Medicazione semplice', date_trunc('month', current_date - 4) + interval '2 days 10 hours', NULL, NULL, 'D'),
 ('TPP04', 'PTX2', 'DRTX', 'BIL',   'Bilancio di salute',   date_trunc('month', current_date - 4) + interval '1 day 11 hours', NULL, NULL, 'A'),
 ('TPP05', 'PTX1', 'DRTX', 'TAO',   'Monitoraggio TAO',     date_trunc('month', current_date - 4) + interval '2 days 11 hours', NULL, NULL, 'A'),
 ('TPP06', 'PTX2', 'DR01', 'ECG',   'Elettrocardiogramma',  date_trunc('month', current_date - 4) + interval '12 hours', NULL, NULL, 'A'),
 ('TPP07', 'PTX1', 'DRTX', 'ECG',   'Elettrocardiogramma',  date_trunc('month', current_date - 4) - interval '1 month' + interval '9 days 10 hours', NULL, NULL, NULL);
