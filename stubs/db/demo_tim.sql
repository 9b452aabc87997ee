-- Demo data of the TelbeliaImmunizations job (region 160): doctor DR41, two patients of his, their
-- vaccinations of this month, the registry's risk categories and one patient's FSE obscuring.
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, codice_asl, codice_regione, codice_regionale, contratto, email, codice_distretto) VALUES
 ('DR41', 'bruni.tim', 'demo', 'CARLO', 'BRUNI', 'BRNCRL62D14A662T', '113', '160', '411411', 'MMG', 'carlo.bruni@example.org', '04');

INSERT INTO progetti_attivi (userid, progetto) VALUES ('DR41', 'TelbeliaImmunizations');

INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES
 ('P411', 'ANTONIO', 'ESPOSITO', 'SPSNTN45B10A662R', '1945-02-10', 'M', 'BARI', '080111222'),
 ('P412', 'MARIA',   'RUSSO',    'RSSMRA90E50A662F', '1990-05-10', 'F', 'BARI', '080333444');

INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES
 ('P411', 'DR41', '080111222', NULL, '3401112222'),
 ('P412', 'DR41', '080333444', 'maria.russo@example.org', '3403334444');

-- Dates within the form's default range (the 1st of the month to today).
INSERT INTO vaccini (id, codice, userid, medico_responsabile, codice_vaccino, nome, descrizione, data_esecuzione, lotto, luogo, codice_codifa, codice_cat_rischio, sito_inoculo, via_somministrazione, fornito_da_asl) VALUES
 ('V411', 'P411', 'DR41', 'DR41', '0005', 'VAXIGRIP TETRA', 'Influenza quadrivalente', greatest(date_trunc('month', current_date), current_date - 4), 'U1234AB', 'Territorio', '044183017', 'CAT05', 'LD', 'IM', true),
 ('V412', 'P411', 'DR41', 'DR41', 'PCV',  'PREVENAR 20', 'Pneumococco coniugato 20-valente', greatest(date_trunc('month', current_date), current_date - 2), 'LL2023PNEUMO01270630', 'Territorio', '049938011', 'CAT05', 'RD', 'SQ', true),
 ('V413', 'P412', 'DR41', 'DR41', 'CO01', 'COMIRNATY JN.1', 'COVID-19 mRNA', greatest(date_trunc('month', current_date), current_date - 3), 'HF1234', 'Territorio', '049269018', NULL, 'LD', 'IM', false),
 ('V414', 'P412', 'DR41', 'DR41', 'RSV0', 'AREXVY', 'Virus respiratorio sinciziale', greatest(date_trunc('month', current_date), current_date - 1), 'AR77Z', 'Territorio', '050603012', NULL, 'RD', 'IM', true);

-- The registry's risk categories (valore CRnn) and conditions (CSnn); RSV0_G1: RSV in pregnancy.
INSERT INTO tbl_attributi (tabella, attributo, regione, codice, valore, descrizione) VALUES
 ('categoria_rischio', 'cod_reg', '160', 'CAT00',   'CR01', 'Nessuna categoria di rischio'),
 ('categoria_rischio', 'cod_reg', '160', 'CAT05',   'CR05', 'Malattie croniche'),
 ('categoria_rischio', 'cod_reg', '160', 'COND00',  'CS00', 'Nessuna condizione'),
 ('categoria_rischio', 'cod_reg', '160', 'RSV0_G1', 'CS12', 'Gravidanza');

-- The vaccination's Telbelia extension: pregnancy flag, then the condition code.
INSERT INTO cart_virtual (codice, rowid, virtual_id, virtual_sub_id, item_id, valore) VALUES
 ('P412', 'V414', 'vaccino', 'V414', 'vaccino_ext', '1G1');

-- MARIA RUSSO's vaccinations are obscured on the FSE.
INSERT INTO autorizzazioni (tipo, codice, userid, attivata) VALUES ('TELBELIA_fse_2', 'P412', 'DR41', '1');
