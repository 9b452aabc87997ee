-- Demo data of the stand-in database: two doctors, their patients, the patient-summary queue.
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, codice_asl, codice_regione, codice_regionale, contratto, email, codice_distretto) VALUES
 ('DR01', 'rossi', 'demo', 'MARIO', 'ROSSI', 'RSSMRA60A01H501U', '201', '200', '123456', 'MMG', 'mario.rossi@example.org', '01'),
 ('DR02', 'verdi', 'demo', 'ANNA',  'VERDI', 'VRDNNA65B41F839X', '103', '150', '654321', 'PLS', 'anna.verdi@example.org', '02');

INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES
 ('P001', 'LUCA',   'BIANCHI', 'BNCLCU80A01H501Z', '1980-01-01', 'M', 'ROMA',   '061234567'),
 ('P002', 'GIULIA', 'NERI',    'NREGLI85C45H501K', '1985-03-05', 'F', 'ROMA',   '067654321'),
 ('P003', 'PAOLO',  'GIALLI',  'GLLPLA50M10F205Q', '1950-08-10', 'M', 'MILANO', '021112223');

INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES
 ('P001', 'DR01', '061234567', 'luca.bianchi@example.org', '3331234567'),
 ('P002', 'DR01', '067654321', 'giulia.neri@example.org',  '3337654321'),
 ('P003', 'DR02', '021112223', NULL, '3391112223');

-- Patient summaries of DR01: hex-encoded patient codes, as the host writes them.
INSERT INTO app_queue_c (q_userid, date_ins, q_project_name, q_cerificate_name, q_data_send, q_status, q_response) VALUES
 ('DR01', current_date - 2, 'SARDEGNA_PS_2.0', '50303031',
  '<request><parameter name="IdAssistitoMw">50303031</parameter><parameter name="Visibility">V</parameter><parameter name="CdaUniqueId">2.16.840.1.113883.2.9.PS.001</parameter></request>', 'S', ''),
 ('DR01', current_date - 1, 'SARDEGNA_PS_2.0', '50303032',
  '<request><parameter name="IdAssistitoMw">50303032</parameter><parameter name="Visibility">N</parameter><parameter name="CdaUniqueId">2.16.840.1.113883.2.9.PS.002</parameter></request>', 'W', 'Errore di validazione del documento'),
 ('DR01', current_date - 40, 'SARDEGNA_PS_2.0', '50303031',
  '<request><parameter name="IdAssistitoMw">50303031</parameter><parameter name="Visibility">V</parameter><parameter name="CdaUniqueId">2.16.840.1.113883.2.9.PS.003</parameter></request>', 'S', ''),
 ('DR01', current_date, 'ALTRO_PROGETTO', '50303031',
  '<request><parameter name="IdAssistitoMw">50303031</parameter></request>', 'N', ''),
 ('DR02', current_date - 1, 'SARDEGNA_PS_2.0', '50303033',
  '<request><parameter name="IdAssistitoMw">50303033</parameter><parameter name="Visibility">V</parameter><parameter name="CdaUniqueId">2.16.840.1.113883.2.9.PS.004</parameter></request>', 'N', '');
