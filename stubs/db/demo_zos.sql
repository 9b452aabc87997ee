-- Demo data of ZosterVaccinati (contact data to the Renrovia service): doctor DZ01 and his
-- patients, a child with father and mother, an old man with a care giver (relations in
-- cart_virtual), an e-mail override, a patient without e-mail, a deceased one.
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, codice_asl, codice_regione, codice_regionale, contratto, email, codice_distretto) VALUES
 ('DZ01', 'bruni.zos', 'demo', 'ELENA', 'BRUNI', 'BRNLNE70C41L219P', '301', '010', '778899', 'MMG', 'elena.bruni@example.org', '03');

INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono, decesso) VALUES
 ('Z001', 'MARCO',    'FERRARI', 'FRRMRC75B12L219X', '1975-02-12', 'M', 'TORINO', NULL, NULL),
 ('Z002', 'SOFIA',    'COLOMBO', 'CLMSFO16E50L219K', '2016-05-10', 'F', 'TORINO', NULL, NULL),
 ('Z003', 'ANDREA',   'COLOMBO', 'CLMNDR82A01L219T', '1982-01-01', 'M', 'TORINO', NULL, NULL),
 ('Z004', 'CHIARA',   'RICCI',   'RCCCHR84D45L219W', '1984-04-05', 'F', 'TORINO', NULL, NULL),
 ('Z005', 'GIUSEPPE', 'ROMANO',  'RMNGPP38H20L219B', '1938-06-20', 'M', 'TORINO', NULL, NULL),
 ('Z006', 'ANNA',     'GALLI',   'GLLNNA70S50L219D', '1970-11-10', 'F', 'TORINO', NULL, NULL),
 ('Z007', 'LUIGI',    'MARINO',  'MRNLGU30C03L219F', '1930-03-03', 'M', 'TORINO', NULL, '2024-01-15');

INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES
 ('Z001', 'DZ01', NULL, 'marco.ferrari@example.org', '+39 333 111-2222'),
 ('Z002', 'DZ01', NULL, NULL, NULL),
 ('Z003', 'DZ01', NULL, 'andrea.colombo@example.org', '3401234567'),
 ('Z004', 'DZ01', NULL, 'chiara.ricci@example.org', '3471234567'),
 ('Z005', 'DZ01', NULL, 'giuseppe.romano@example.org', '3209876543'),
 ('Z006', 'DZ01', NULL, NULL, '3285554443'),
 ('Z007', 'DZ01', NULL, 'luigi.marino@example.org', '3331112223');

INSERT INTO cart_virtual (codice, rowid, virtual_id, virtual_sub_id, item_id, valore) VALUES
 ('Z002', 'Z002-1', 'sys_option', 'sys', 'codice_padre', 'Z003'),
 ('Z002', 'Z002-2', 'sys_option', 'sys', 'codice_madre', 'Z004'),
 ('Z005', 'Z005-1', 'sys_option', 'sys', 'codice_care_giver', 'Z006'),
 ('Z001', '171209E', NULL, NULL, NULL, 'marco.ferrari@studio.example.org');

INSERT INTO pd_assistito_cittadino (uuid_assistito_cittadino, ultimo_medico, codice_fiscale) VALUES
 ('Z001', 'DZ01', 'FRRMRC75B12L219X'),
 ('Z003', 'DZ01', 'CLMNDR82A01L219T'),
 ('Z004', 'DZ01', 'RCCCHR84D45L219W');

INSERT INTO sync_abilitati (userid) VALUES ('DZ01');
