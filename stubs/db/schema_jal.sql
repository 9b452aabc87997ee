-- Stand-in for the host database's table of vaccination risk codes, read by the JalvebexImmunizations
-- job (MilleDbStorage.GetRischioVaccino): the registry's code of a host risk category ('cat') or
-- condition ('cond') of a vaccine, per region.
CREATE TABLE vaccini_rischio (
    codice_vaccino text NOT NULL,
    codice         text NOT NULL,
    regione        text NOT NULL,
    tipo           text NOT NULL,
    valore         text NOT NULL,
    PRIMARY KEY (codice_vaccino, codice, regione, tipo)
);
