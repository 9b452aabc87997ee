-- Demo data for CampaniaHCV: a Campania (region 150) doctor and his patients, whose fiscal codes
-- match the screening cards of the OBDANIA stand-in (stubs/RegionalServices/obdania-schede.json).
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, codice_asl, codice_regione, codice_regionale, contratto, email, codice_distretto) VALUES
 ('DRHCV', 'esposito', 'demo', 'GIUSEPPE', 'ESPOSITO', 'SPSGPP62C15F839W', '204', '150', '778899', 'MMG', 'giuseppe.esposito@example.org', '03');

INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES
 ('PHCV1', 'SALVATORE', 'CAPUANO', 'CPNSVT58D12F839A', '1958-04-12', 'M', 'NAPOLI', '0815551234'),
 ('PHCV2', 'CARMELA',   'RUSSO',   'RSSCML61E50F839B', '1961-05-10', 'F', 'NAPOLI', '0815554321');

INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES
 ('PHCV1', 'DRHCV', '0815551234', NULL, '3471234567'),
 ('PHCV2', 'DRHCV', '0815554321', NULL, '3477654321');

-- The host synchronises this doctor's data: closing the HCV window queues a sync.
INSERT INTO sync_abilitati (userid) VALUES ('DRHCV');
