/*
 * Translates Millewin procedure codes into the PpipMMG enumeration used for regional transcoding
 * of procedures. MwToPpipMMG is a pure lookup with no state. It matches the incoming string
 * exactly against fixed seven-digit codes and returns the matching enum member, or null when the
 * code is unknown. Several codes share one target, so the mapping cannot be reversed uniquely. The
 * enum's explicit integer values are not contiguous, and those integers are what a cast to int
 * produces.
 */
namespace MilleExtractor.Plugin.Edotto
{
    internal class TranscodeEdotto
    {
        /// <summary>
        /// Matching is exact and case-sensitive with no trimming or padding, so "0000002" gives
        /// SUTURA_DI_FERITA_SUPERFICIALE while "2" or "0000002 " give null; a null argument also
        /// falls through to default.
        /// </summary>
        public static PpipMMG? MwToPpipMMG(string idMwPpip)
        {
            // Case order is irrelevant because each label is a distinct constant; adding a label
            // that already exists is a compile error, so each code can map to only one member.
            switch (idMwPpip)
            {
                case "0000002":
                    return PpipMMG.SUTURA_DI_FERITA_SUPERFICIALE;

                case "0000004":
                    return PpipMMG.RIMOZ_PUNTI_DI_SUTURA_E_MEDIC;

                case "0000005":
                    return PpipMMG.CATETERISMO_URETRALE_UOMO;

                case "0000006":
                    return PpipMMG.CATETERISMO_URETRALE_DONNA;

                case "0000007":
                    return PpipMMG.TAMPONAMENTO_NASALE_ANTERIORE;

                case "0000008":
                    return PpipMMG.FLEBOCLISI_UNICA_INT_URGENTE;

                case "0000009":
                    return PpipMMG.LAVANDA_GASTRICA;

                // Listed after 0000009 but matched just the same; for example "0000001" yields
                // PRIMA_MEDICAZIONE, whose integer value is 8.
                case "0000001":
                    return PpipMMG.PRIMA_MEDICAZIONE;

                case "0000003":
                    return PpipMMG.SUCCESSIVE_MEDICAZIONI;

                case "0000010":
                    return PpipMMG.INIEZ_GAMMAGLOBULINA_ANTITET;

                case "0000012":
                    return PpipMMG.INIEZ_SOTTOCUT_DESENSIBILIZ;

                case "0000013":
                    return PpipMMG.TAMPONE_FARINGEO;

                case "0000015":
                    return PpipMMG.CICLO_DI_FLEBOCLISI_SINGOLA;

                case "0000016":
                    return PpipMMG.CICLO_INIEZIONI_ENDOVENOSE;

                case "0000017":
                    return PpipMMG.CICLO_AEROSOL_IN_CALDO_UMIDE;

                case "0000018":
                    return PpipMMG.VACCINAZIONI_NON_OBBLIGATORIE;

                // Codes 0000011, 0000018, 0000019, 0000020 and, further down, 0000314 all collapse
                // onto VACCINAZIONI_NON_OBBLIGATORIE (16).
                case "0000011":
                    return PpipMMG.VACCINAZIONI_NON_OBBLIGATORIE;

                case "0000019":
                    return PpipMMG.VACCINAZIONI_NON_OBBLIGATORIE;

                case "0000020":
                    return PpipMMG.VACCINAZIONI_NON_OBBLIGATORIE;

                // INIZIO PROCEDURE IN ADI
                case "0000260":
                    // Codes from 0000248 to 0000264 map onto the _IN_ADI members and the two
                    // VACC_ANTINFL_SUP_75 members; for example "0000254" yields
                    // PRIMA_MEDICAZIONE_IN_ADI, value 53.
                    return PpipMMG.SUTURA_FERITA_SUPERF_IN_ADI;

                case "0000261":
                    return PpipMMG.RIMOZIONE_PUNTI_SUTUR_IN_ADI;

                case "0000250":
                    return PpipMMG.CATETERISMO_URET_UOMO_IN_ADI;

                case "0000251":
                    return PpipMMG.CATETERISM_URET_DONNA_IN_ADI;

                case "0000252":
                    return PpipMMG.TAMPON_NASALE_ANT_IN_ADI;

                case "0000253":
                    return PpipMMG.FLEBOCL_UNIC_INT_URG_IN_ADI;

                case "0000262":
                    return PpipMMG.LAVANDA_GASTRICA_IN_ADI;

                case "0000254":
                    return PpipMMG.PRIMA_MEDICAZIONE_IN_ADI;

                case "0000255":
                    return PpipMMG.SUCCESSIVE_MEDICAZ_IN_ADI;

                case "0000256":
                    return PpipMMG.INIEZ_GAMMAGL_ANTITET_IN_ADI;

                case "0000257":
                    return PpipMMG.INIEZ_SOTTOC_DESENSIB_IN_ADI;

                case "0000263":
                    return PpipMMG.TAMPONE_FARINGEO_IN_ADI;

                case "0000258":
                    return PpipMMG.CICLO_FLEBOCLISI_SING_IN_ADI;

                case "0000264":
                    return PpipMMG.CICLO_INIEZ_ENDOVENOSE_IN_ADI;

                case "0000259":
                    return PpipMMG.CICL_AER_IN_CALD_UMID_IN_ADI;

                // The only pair here that has both a base and an _IN_ADI variant inside this
                // block, values 66 and 67.
                case "0000248":
                    return PpipMMG.VACC_ANTINFL_SUP_75;

                case "0000249":
                    return PpipMMG.VACC_ANTINFL_SUP_75_IN_ADI;


                // INIZIO PROCEDURE ASSISTENZA DOMICILIARE
                case "0000132":
                    // Codes 0000132 to 0000138 map one-to-one onto the members numbered 100 and
                    // 105 to 110.
                    return PpipMMG.PARTECIPAZIONE_UVM;

                case "0000133":
                    return PpipMMG.MEDIC_E_COUR_FERITE_IN_ADI;

                case "0000134":
                    return PpipMMG.CATET_VESC_UOMO_IN_ASS_DOM;

                case "0000135":
                    return PpipMMG.CATET_VESC_DONNA_IN_ASS_DOM;

                case "0000136":
                    return PpipMMG.FLEBOCLISI_IN_ASS_DOM;

                case "0000137":
                    return PpipMMG.POS_SONDINO_NASO_IN_ASS_DOM;

                case "0000138":
                    return PpipMMG.PARACENTESI_IN_ASS_DOM;

                // VACCINAZIONI OBBLIGATRIE
                case "0000314":
                    // Shares its target with the other vaccination codes above rather than having
                    // a member of its own.
                    return PpipMMG.VACCINAZIONI_NON_OBBLIGATORIE;

                // TAMPONE ANTIGENICO
                case "0000126":
                    return PpipMMG.TAMPONE_IN_STUDIO;

                case "0000127":
                    return PpipMMG.TAMPONE_IN_STRUTTURA;

                // CONTAT TRACING 
                case "0000315":
                    return PpipMMG.CONTACT_TRACING;


                // Any code not listed, including an empty string, yields null, so callers must
                // handle the nullable result.
                default:
                    return null;
            }
        }

        // transcoding regionale prestazioni
        public enum PpipMMG
        {
            /// <summary>
            /// Values are explicit, so reordering members is harmless, but renumbering one changes
            /// what an int cast of the result produces.
            /// </summary>
            SUTURA_DI_FERITA_SUPERFICIALE = 1,
            RIMOZ_PUNTI_DI_SUTURA_E_MEDIC = 2,
            CATETERISMO_URETRALE_UOMO = 3,
            CATETERISMO_URETRALE_DONNA = 4,
            TAMPONAMENTO_NASALE_ANTERIORE = 5,
            FLEBOCLISI_UNICA_INT_URGENTE = 6,
            LAVANDA_GASTRICA = 7,
            PRIMA_MEDICAZIONE = 8,
            SUCCESSIVE_MEDICAZIONI = 9,
            INIEZ_GAMMAGLOBULINA_ANTITET = 10,
            INIEZ_SOTTOCUT_DESENSIBILIZ = 11,
            TAMPONE_FARINGEO = 12,
            CICLO_DI_FLEBOCLISI_SINGOLA = 13,
            CICLO_INIEZIONI_ENDOVENOSE = 14,
            CICLO_AEROSOL_IN_CALDO_UMIDE = 15,
            VACCINAZIONI_NON_OBBLIGATORIE = 16,
            /// <summary>
            /// The numbering jumps from 16 to 46 here, and later from 67 to 100 and from 110 to
            /// 122; ranges in between have no member.
            /// </summary>
            SUTURA_FERITA_SUPERF_IN_ADI = 46,
            RIMOZIONE_PUNTI_SUTUR_IN_ADI = 47,
            CATETERISMO_URET_UOMO_IN_ADI = 48,
            CATETERISM_URET_DONNA_IN_ADI = 49,
            TAMPON_NASALE_ANT_IN_ADI = 50,
            FLEBOCL_UNIC_INT_URG_IN_ADI = 51,
            LAVANDA_GASTRICA_IN_ADI = 52,
            PRIMA_MEDICAZIONE_IN_ADI = 53,
            SUCCESSIVE_MEDICAZ_IN_ADI = 54,
            INIEZ_GAMMAGL_ANTITET_IN_ADI = 55,
            INIEZ_SOTTOC_DESENSIB_IN_ADI = 56,
            TAMPONE_FARINGEO_IN_ADI = 57,
            CICLO_FLEBOCLISI_SING_IN_ADI = 58,
            CICLO_INIEZ_ENDOVENOSE_IN_ADI = 59,
            CICL_AER_IN_CALD_UMID_IN_ADI = 60,
            VACC_ANTINFL_SUP_75 = 66,
            VACC_ANTINFL_SUP_75_IN_ADI = 67,

            PARTECIPAZIONE_UVM = 100,
            MEDIC_E_COUR_FERITE_IN_ADI = 105,
            CATET_VESC_UOMO_IN_ASS_DOM = 106,
            CATET_VESC_DONNA_IN_ASS_DOM = 107,
            FLEBOCLISI_IN_ASS_DOM = 108,
            POS_SONDINO_NASO_IN_ASS_DOM = 109,
            PARACENTESI_IN_ASS_DOM = 110,

            /// <summary>
            /// 123 and 125 are unused, so casting those integers back to PpipMMG yields an unnamed
            /// value.
            /// </summary>
            TAMPONE_IN_STUDIO = 122,
            TAMPONE_IN_STRUTTURA = 124,

            CONTACT_TRACING = 126
        }
    }
}
