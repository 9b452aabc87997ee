-- Demo data of the rapid-test jobs: a doctor of Lazio (120, LazioCom.dll), one of Campania (150,
-- LACN.2.0.dll then the regional service) and one of Sicily (190) whose national password has
-- expired; their patients, rapid tests recorded today, credentials, and Campania's campaign codes.
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, codice_asl, codice_regione, codice_regionale, contratto, email, codice_distretto) VALUES
 ('TRD1', 'bruni.trc', 'demo', 'LAURA', 'BRUNI',    'BRNLRA70A41H501W', '101', '120', '120101', 'MMG', 'laura.bruni@example.org', '01'),
 ('TRD2', 'esposito.trc', 'demo', 'CIRO',  'ESPOSITO', 'SPSCRI68C10F839Y', '201', '150', '150201', 'MMG', 'ciro.esposito@example.org', '03'),
 ('TRD3', 'greco',    'demo', 'SARA',  'GRECO',    'GRCSRA75D50G273B', '205', '190', '190205', 'MMG', 'sara.greco@example.org', '02');

INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES
 ('TRP1', 'MARCO',   'COLOMBO', 'CLMMRC82A01H501X', '1982-01-01', 'M', 'ROMA',    '065551234'),
 ('TRP2', 'ELENA',   'RICCI',   'RCCLNE90B41H501Y', '1990-02-01', 'F', 'ROMA',    '065554321'),
 ('TRP3', 'GENNARO', 'ROMANO',  'RMNGNR75C10F839Z', '1975-03-10', 'M', 'NAPOLI',  '081555123'),
 ('TRP4', 'ANNA',    'DE LUCA', 'DLCNNA88D45F839W', '1988-04-05', 'F', 'NAPOLI',  '081555321'),
 ('TRP5', 'SALVO',   'MARINO',  'MRNSLV70E10G273V', '1970-05-10', 'M', 'PALERMO', '091555123');

INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES
 ('TRP1', 'TRD1', '065551234', 'marco.colombo@example.org', '+39 333-5551234'),
 ('TRP2', 'TRD1', '065554321', NULL, '3335554321'),
 ('TRP3', 'TRD2', '081555123', 'gennaro.romano@example.org', '3395551234'),
 ('TRP4', 'TRD2', '081555321', NULL, '3395554321'),
 ('TRP5', 'TRD3', '091555123', NULL, '3405551234');

-- Line 1 of valore_normale: code-description of the campaign/structure (9999999: not to send);
-- line 2: the date and time of the result.
INSERT INTO cart_accert (id, codice, userid, codice_accertamento, data_registrazione, valore_normale, risultato_fuori_norma) VALUES
 ('TRA1', 'TRP1', 'TRD1', '7135', current_date + time '09:30', '0000101-ASL ROMA 1' || E'\n' || to_char(current_date, 'YYYY-MM-DD') || ' 09:45', '1'),
 ('TRA2', 'TRP2', 'TRD1', '7135', current_date + time '10:00', 'ASL ROMA 2', '2'),
 ('TRA3', 'TRP2', 'TRD1', '7143', current_date + time '10:05', NULL, '2'),
 ('TRA4', 'TRP1', 'TRD1', '7135', current_date + time '11:00', '9999999-NON INVIARE', '2'),
 ('TRA5', 'TRP2', 'TRD1', '7135', current_date + time '12:00', NULL, NULL),
 ('TRA6', 'TRP3', 'TRD2', '7135', current_date + time '09:15', '0000150-SCREENING SCUOLE' || E'\n' || to_char(current_date, 'YYYY-MM-DD') || ' 09:40', '2'),
 ('TRA7', 'TRP4', 'TRD2', '7143', current_date + time '10:20', '0000151-TEST SIEROLOGICO' || E'\n' || to_char(current_date, 'YYYY-MM-DD') || ' 10:50', '1'),
 ('TRA8', 'TRP5', 'TRD3', '7135', current_date + time '08:50', NULL, '2');

INSERT INTO credenziali_servizi (userid, servizio, username, password, pincode) VALUES
 ('TRD1', 'LAZIO', 'BRNLRA70A41H501W', 'Lazio-2024', NULL),
 ('TRD2', 'sogei', 'SPSCRI68C10F839Y', 'Sogei-2024', '135790'),
 ('TRD3', 'sogei', 'GRCSRA75D50G273B', 'Sogei-2019', '246810');

-- Campania's regional codes of the rapid tests: their oid is the test type the regional service knows.
INSERT INTO tbl_attributi (tabella, attributo, regione, codice, valore, descrizione) VALUES
 ('tamponi_rapidi', 'cod_reg', '150', 'SCR', '0000150', 'Test antigenico rapido - screening'),
 ('tamponi_rapidi', 'cod_reg', '150', 'SIE', '0000151', 'Test antigenico rapido - sierologico');
