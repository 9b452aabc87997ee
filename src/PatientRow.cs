/*
 * Holds one patient row's display values as plain strings and booleans, alongside the IPaziente it
 * came from. Values are stored and returned unchanged, with no parsing, validation or cross-field
 * logic. Code, amount, the exported flag and an arbitrary extra object are reached only through
 * Get/Set method pairs, not properties.
 */
using System.Windows.Forms;
using Beans;

internal class PatientRow
{
	/// <summary>
	/// Created in the constructor and not exposed by any member of this class.
	/// </summary>
	private DataGridViewColumn imageColumn;

	private string nome;

	private string dataNascita;

	private string sesso;

	private string codiceFiscale;

	private string comuneNascita;

	private string pai;

	/// <summary>
	/// Kept as a string like the other values, so the class does no date or number parsing or
	/// format checking.
	/// </summary>
	private string dataEffettuazione;

	private string prestazione;

	private string code;

	private string quantita;

	private string nota;

	private string amount;

	private string dettaglio;

	private bool daInviare;

	private bool exported;

	/// <summary>
	/// Untyped payload, so callers must know the runtime type and cast it when reading it back
	/// through GetExtra.
	/// </summary>
	private object extra;

	private IPaziente paziente;

	public string Nome
	{
		get
		{
			return nome;
		}
		set
		{
			nome = value;
		}
	}

	public string DataNascita
	{
		get
		{
			return dataNascita;
		}
		set
		{
			dataNascita = value;
		}
	}

	public string Sesso
	{
		get
		{
			return sesso;
		}
		set
		{
			sesso = value;
		}
	}

	public string CodiceFiscale
	{
		get
		{
			return codiceFiscale;
		}
		set
		{
			codiceFiscale = value;
		}
	}

	public string ComuneNascita
	{
		get
		{
			return comuneNascita;
		}
		set
		{
			comuneNascita = value;
		}
	}

	public string Pai
	{
		get
		{
			return pai;
		}
		set
		{
			pai = value;
		}
	}

	public string DataEffettuazione
	{
		get
		{
			return dataEffettuazione;
		}
		set
		{
			dataEffettuazione = value;
		}
	}

	public string Prestazione
	{
		get
		{
			return prestazione;
		}
		set
		{
			prestazione = value;
		}
	}

	public string Quantita
	{
		get
		{
			return quantita;
		}
		set
		{
			quantita = value;
		}
	}

	public string Nota
	{
		get
		{
			return nota;
		}
		set
		{
			nota = value;
		}
	}

	public string Dettaglio
	{
		get
		{
			return dettaglio;
		}
		set
		{
			dettaglio = value;
		}
	}

	public bool DaInviare
	{
		get
		{
			return daInviare;
		}
		set
		{
			daInviare = value;
		}
	}

	public IPaziente Paziente
	{
		get
		{
			return paziente;
		}
		set
		{
			paziente = value;
		}
	}

	public string GetCode()
	{
		return code;
	}

	public void SetCode(string a)
	{
		code = a;
	}

	public string GetAmount()
	{
		return amount;
	}

	public void SetAmount(string a)
	{
		amount = a;
	}

	public bool GetExported()
	{
		return exported;
	}

	public void SetExported(bool a)
	{
		exported = a;
	}

	public object GetExtra()
	{
		return extra;
	}

	public void SetExtra(object a)
	{
		extra = a;
	}

	/// <summary>
	/// Only the image column is initialised; every string field starts as null and both flags start
	/// as false until set.
	/// </summary>
	public PatientRow()
	{
		imageColumn = new DataGridViewImageColumn();
	}
}
