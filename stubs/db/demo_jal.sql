-- Demo data of the JalvebexImmunizations job (vaccinations sent to the registry through
-- Jalvebex.FSE.dll): doctor DR04 with the project integrazione_fse-ini, DR05 without it, two of
-- DR04's patients vaccinated today, one of them without the injection site.
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, codice_asl, codice_regione, codice_regionale, contratto, email, codice_distretto) VALUES
 ('DR04', 'bruni.jal', 'demo', 'ELENA', 'BRUNI', 'BRNLNE70D50B354K', '201', '190', '445566', 'MMG', 'elena.bruni@example.org', '04'),
 ('DR05', 'sanna', 'demo', 'PIETRO', 'SANNA', 'SNNPTR62E10B354Y', '201', '190', '778899', 'MMG', 'pietro.sanna@example.org', '05');

INSERT INTO progetti_attivi (userid, progetto) VALUES ('DR04', 'integrazione_fse-ini');

INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES
 ('P401', 'MARCO', 'PIRAS', 'PRSMRC55L12B354T', '1955-07-12', 'M', 'CAGLIARI', '070123456'),
 ('P402', 'SARA',  'MELIS', 'MLSSRA48S60B354C', '1948-11-20', 'F', 'CAGLIARI', '070654321');

INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES
 ('P401', 'DR04', '070123456', NULL, '3401234567'),
 ('P402', 'DR04', '070654321', NULL, '3407654321');

INSERT INTO vaccini (id, codice, userid, codice_vaccino, nome, descrizione, data_esecuzione, lotto, lotto_scadenza, luogo, codice_istat_luogo,
                     codice_codifa, sito_inoculo, via_somministrazione, fornito_da_asl) VALUES
 ('V401', 'P401', 'DR04', 'flu', 'Influenza', 'VAXIGRIP TETRA', current_date, 'VX2291', current_date + 200, 'Territorio', '092009', '044860013', 'LD', 'IM', true),
 ('V402', 'P402', 'DR04', 'pnc', 'Pneumococco', 'PREVENAR 20',   current_date, 'PV7710', current_date + 300, 'Territorio', '092009', '049960016', NULL, 'IM', true);

-- V401's risk data (vaccine_ext: a flag, then the host's condition and category ids) and their registry codes.
INSERT INTO cart_virtual (codice, rowid, virtual_id, virtual_sub_id, item_id, valore) VALUES
 ('P401', 'V401', 'vaccino', 'vaccino_ext', 'V401', 'NA01S31');

INSERT INTO vaccini_rischio (codice_vaccino, codice, regione, tipo, valore) VALUES
 ('flu', 'A01', '190', 'cond', 'P00'),
 ('flu', 'S31', '190', 'cat',  'C25');
