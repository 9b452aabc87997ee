-- Demo data of the Campania therapy-plan plug-ins (CampaniaRanolazina, CampaniaAusiliDiabetici):
-- a patient of DR02 whose diabetic-supply plan the tests renew (the plans are the SORESA
-- stand-in's, stubs/RegionalServices/soresa_piani.json; P003 has plans of both kinds there).
INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES
 ('PS01', 'GENNARO', 'ESPOSITO', 'SPSGNR48D12F839T', '1948-04-12', 'M', 'NAPOLI', '0811234567');

INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES
 ('PS01', 'DR02', '0811234567', NULL, '3351234567');
