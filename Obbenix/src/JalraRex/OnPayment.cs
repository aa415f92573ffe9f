/*
 * Builds one payment record for an invoice in a payment run and appends it to the caller's list.
 * The record can be an LSV record, a postal direct debit, a pain.001 credit transfer or a pain.008
 * direct debit, chosen by order type and by the payment type of the invoice's pay method.
 * CreateOrderRecord uses one TzDBManager to load the pay method, its bank, the invoice party and
 * the party's country, then validates the data and fills the record. FillBankAccount and
 * FillPostalAddress shape the account and address parts. Errors come back as a list, and a list
 * holding only NoError means a record was appended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Obbenix.Core.ISO20022.ISO20022;
using OBBENIX_ISO20022;
using ObbenixBCL;
using ObbenixBCL.CommandResults;
using ObbenixBCL.EZAGPlus;
using ObbenixBCL.ISO11649;
using ObbenixBCL.SEPA;
using ObbenixCommon.PaymentOrder;
using ObbenixLIB;
using IxtaVik;
using IxtaVik.ESR;
using IxtaVik.IBAN;
using IxtaVik.Shared;
using IxtaVik.Shared.Helpers;

namespace JalraRex
{
    internal partial class OnPayment : SQLTransaction
    {
		#region ////// Privat Functions

		#region ////// Payment Helpers
		/// <summary>
		/// The pay method, party and bank come from drInvoice's foreign keys. The client, client
		/// bank, bank account, payment run and default tables are read at row zero only. amount and
		/// currencyCode go into the record unchanged, while the currency checks use the invoice's
		/// own currencyCode column. intSequenceNumber is advanced by one in the LSV,
		/// credit-transfer and direct-debit branches, but not for postal direct debits.
		/// </summary>
		private static List<TzCommandError> CreateOrderRecord(TzNetClient TZ_CI, decimal amount, string currencyCode,
			IxtaVik.PaymentOrder.IPaymentOrderSettings orderSettings, DataRow drInvoice,
			MessageLine messageLine, TzPaymentOrderType orderType, ref int intSequenceNumber, TzDataRow drPaymentOrder,
			TzDataRow drPaymentOrderDetail, TzDataRow drPaymentOrderTransaction, ArrayList alPaymentList,
			DataTable dtPaymentRun, DataTable dtDefault, TzDataTable dtClient, TzDataTable dtClientBank,
			TzDataTable dtBankAccount, DataTable dtCHFCurrency, out TzPaymentType paymentType, bool isPF = false,
			bool isInstant = false)
		{
			// Each as-cast yields null when orderSettings is another kind. Each branch
			// dereferences only the one it needs: LSV settings for Receivables, pain.001 settings
			// for CreditTransfer, and pain.008 settings for the DirectDebit LSV check.
			IxtaVik.PaymentOrder.ReceivablesOrderSettings_LSV receivablesOrderSettingLSV =
				orderSettings as IxtaVik.PaymentOrder.ReceivablesOrderSettings_LSV;
			IxtaVik.PaymentOrder.IPain001Settings pain001Settings = orderSettings as IxtaVik.PaymentOrder.IPain001Settings;
			IxtaVik.PaymentOrder.IPain008Settings pain008Settings = orderSettings as IxtaVik.PaymentOrder.IPain008Settings;

			// Assigned before any return so the out parameter is always set; callers see
			// CashPayment when the pay method lookup fails.
			paymentType = TzPaymentType.CashPayment;
			List<TzCommandError> alErrors = new List<TzCommandError>();
			TzCommandError error = TzCommandError.NoError;
			TzDBManager DB = new TzDBManager(TZ_CI);
			int payMethodFID = (int)drInvoice["payMethodFID"];
			DataTable dtPayMethod;
			DB.Table = TzTable.freePayMethod;
			DB.SelFlt = TzVouPmaFilter.All;
			DB.Criteria.Add(TzPayMethodFilter.freePayMethodFID, TzSQLOperator.Equal, payMethodFID);

			// Database errors are wrapped as a single-element list, so callers handle them like
			// validation errors.
			if ((error = DB.dbSelect(out dtPayMethod)) != TzCommandError.NoError)
			{
				return new List<TzCommandError> { error };
			}

			if (dtPayMethod.Rows.Count == 0)
			{
				return new List<TzCommandError> { TzCommandError.errIncorectData };
			}

			// The pay method's payTypeFID decides both the support check here and which inner
			// branch builds the record.
			paymentType = (TzPaymentType)dtPayMethod.Rows[0]["payTypeFID"];

			if (!PaymentTypeHelper.IsPaymethodSupported(paymentType))
			{
				return new List<TzCommandError> { TzCommandError.errPaymentAPI_PaymentTypeNotSupported };
			}

			/* Check Client's Value */
			if (dtClientBank == null || dtClientBank.Rows.Count == 0)
			{
				// The client bank's code is the creditor bank code in LSV records, so a missing
				// row stops the run before any record is built.
				return new List<TzCommandError> { TzCommandError.errPaymentAPI_MissingClientBankAccount };
			}

			/* Load Data */
			DataTable dtBank;
			DB.Table = TzTable.Bank;
			DB.SelFlt = TzBankFilter.All;
			DB.FrnFlt = TzBankFrnFilter.Empty | TzBankFrnFilter.Element;
			DB.Criteria.Add(TzBankFilter.bankFID, TzSQLOperator.Equal, dtPayMethod.Rows[0]["bankFID"]);

			if ((error = DB.dbSelect(out dtBank)) != TzCommandError.NoError)
			{
				return new List<TzCommandError> { error };
			}
			if (dtBank == null || dtBank.Rows.Count == 0)
			{
				return new List<TzCommandError> { TzCommandError.errPaymentAPI_MissingClientBankAccount };
			}

			DataTable dtParty;
			DB.Reset();
			DB.Table = TzTable.Party;
			DB.SelFlt = TzPartyFilter.Empty | TzPartyFilter.Name | TzPartyFilter.Address1 | TzPartyFilter.Zip |
				TzPartyFilter.City | TzPartyFilter.countryFID | TzPartyFilter.partyNum | TzPartyFilter.Address2;
			DB.FrnFlt = TzPartyFrnFilter.Empty | TzPartyFrnFilter.Pain008DDStatus | TzPartyFrnFilter.PF_DDStatus;
			DB.Criteria.Add(TzPartyFilter.partyFID, TzSQLOperator.Equal, drInvoice["partyFID"]);

			if ((error = DB.dbSelect(out dtParty)) != TzCommandError.NoError)
			{
				return new List<TzCommandError> { error };
			}

			// Defaults to true and is cleared only when the bank's trimmed, upper-cased country
			// code is neither CH nor LI; for example "de " becomes "DE" and sets it false. Later
			// branches use this flag to choose between a SWIFT/BIC and a clearing code.
			bool isCHLiBank = true;
			//get country code from bank data
			if (dtBank != null && dtBank.Rows.Count > 0)
			{
				DataTable dtCountry;
				DB.Table = TzTable.Country;
				DB.SelFlt = TzCountryFilter.Empty | TzCountryFilter.Name | TzCountryFilter.countryFID;
				DB.Criteria.Add(TzCountryFilter.countryFID, TzSQLOperator.Equal, dtParty.Rows[0]["countryFID"]);

				if ((error = DB.dbSelect(out dtCountry)) != TzCommandError.NoError)
				{
					return new List<TzCommandError> { error };
				}
				// A countryFID of -1 on the bank row is reported as an undefined bank country
				// rather than treated as non-Swiss.
				if ((int)dtBank.Rows[0]["countryFID"] == -1)
				{
					return new List<TzCommandError> { TzCommandError.errPaymentAPI_BankCountryNotDefined };
				}

				if (dtBank.Rows[0]["countryCode"].ToString().Trim().ToUpper() != "CH"
						&& dtBank.Rows[0]["countryCode"].ToString().Trim().ToUpper() != "LI")
				{
					isCHLiBank = false;
				}
			}

			// Read from the defaults row. It decides whether LSV records carry the free invoice
			// number or the regular one.
			bool createDebtorFreeInvoiceNum = (bool)dtDefault.Rows[0]["useDebtorFreeInvoiceNum"];
			// The specification is taken from the bank account's serialized payment-order
			// settings. It is used only in the QR branch to set the creditor reference type.
			ISpecification versionSpecSettings = SpecificationHelper.GetSpecification(PublicSettingsSerializer
				.Deserialize(dtBankAccount.Rows[0][TzBankAccountFilter.paymentOrderSettings].StringTrimValue).Pain001Settings.SpecificationVersion);

			switch (orderType)
			{
				#region " Receivables Order Type - LSV "

				case TzPaymentOrderType.Receivables:

					// LSV receivables need a postal bank account (IsPostal equal to 1). Any other
					// value rejects the order before the payment type is checked.
					if (dtBankAccount.Rows[0][TzBankAccountFilter.IsPostal].IntValue != 1)
					{
						return new List<TzCommandError> { TzCommandError.errPaymentAPI_ExpectingPostal };
					}

					if (paymentType == TzPaymentType.LSV)
					{
						// The post-increment gives the record the current sequence number and
						// hands the next one back: if the caller passed 5, the record gets 5 and
						// the caller sees 6.
						TzLSVPlus875Record record = new TzLSVPlus875Record(receivablesOrderSettingLSV.SenderID,
							receivablesOrderSettingLSV.CreatorID, DateTime.Now, intSequenceNumber++, receivablesOrderSettingLSV.IsTest);

						record.DebtorAccount = (string)dtPayMethod.Rows[0]["accountNum"];
						record.DebtorAddress.Name = (string)dtParty.Rows[0]["name"];
						record.DebtorAddress.Street = (string)dtParty.Rows[0]["address1"];
						record.DebtorAddress.City = (string)dtParty.Rows[0]["city"];
						record.DebtorAddress.PostalCode = (string)dtParty.Rows[0]["zip"];
						record.DebtorBankCode = (string)dtBank.Rows[0]["code"];

						// The missing IBAN, payslip length and ESR party number errors are
						// collected rather than returned at once. The caller therefore gets all of
						// them together, and the record is dropped at the end if any were found.
						if (dtBankAccount.Rows[0][TzBankAccountFilter.IBAN].StringTrimValue == string.Empty)
						{
							alErrors.Add(TzCommandError.errPaymentAPI_MissingClientIBAN);
						}

						record.CreditorIBAN = dtBankAccount.Rows[0][TzBankAccountFilter.IBAN].StringTrimValue;
						record.CreditorAddress.Name = dtClient.Rows[0][TzClientFilter.Name].StringTrimValue;
						record.CreditorAddress.PostalCode = dtClient.Rows[0][TzClientFilter.Zip].StringTrimValue;
						record.CreditorAddress.City = dtClient.Rows[0][TzClientFilter.City].StringTrimValue;
						record.CreditorAddress.Street = dtClient.Rows[0][TzClientFilter.Address1].StringTrimValue;
						record.CreditorBankCode = dtClientBank.Rows[0][TzBankFilter.Code].StringTrimValue;

						// LSV+ needs a payslip code that is exactly 27 characters long after
						// trimming. Other LSV payment types accept any length.
						if ((receivablesOrderSettingLSV.PaymentType == TzLSVPPaymentType.LSVPlus) &&
								(drInvoice["payslipCode"].ToString().Trim().Length != 27))
						{
							alErrors.Add(TzCommandError.errPaymentAPI_InvalidInvoicePayslipCode);
						}

						record.PaymentType = receivablesOrderSettingLSV.PaymentType;
						record.ReferenceNum = drInvoice["payslipCode"].ToString();

						// The free invoice number is used only when the default setting is on and
						// the value is not blank; otherwise the regular invoiceNum is used.
						if (createDebtorFreeInvoiceNum && drInvoice["freeInvoiceNum"].ToString().Trim() != string.Empty)
						{
							record.InvoiceNum = drInvoice["freeInvoiceNum"].ToString().Trim();
						}
						else
						{
							record.InvoiceNum = drInvoice["invoiceNum"].ToString().Trim();
						}

						string ESRPartyNo = dtBankAccount.Rows[0][TzBankAccountFilter.LSV_ESRPartyNumber].StringTrimValue;

						if (ESRPartyNo == string.Empty && receivablesOrderSettingLSV.PaymentType == TzLSVPPaymentType.LSVPlus)
						{
							alErrors.Add(TzCommandError.errPaymentAPI_MissingClientActiveAccountESRPartyNumber);
						}

						record.EsrPartyNum = ESRPartyNo;
						record.Currency = currencyCode;
						record.Amount = amount;

						// The due date is the payment run's document date, not a date from the
						// invoice.
						record.DueDate = (DateTime)dtPaymentRun.Rows[0]["docDate"];
						record.Message.Message1 = messageLine.Line1;
						record.Message.Message2 = messageLine.Line2;
						record.Message.Message3 = messageLine.Line3;
						record.Message.Message4 = messageLine.Line4;

						if (alErrors.Count > 0)
						{
							return alErrors;
						}

						alPaymentList.Add(record);
					}
					else
					{
						return new List<TzCommandError> { TzCommandError.errPaymentAPI_PaymethodNotsupported };
					}
					break;
				#endregion

				#region " Order by Client - Postal Direct Debit "

				// Postal direct debits accept only LSV pay methods and do not touch the sequence
				// number.
				case TzPaymentOrderType.OrderByClient:

					if (paymentType == TzPaymentType.LSV)
					{
						TzDirectDebitPostalRecord record = new TzDirectDebitPostalRecord();

						record.Amount = amount;
						record.Currency = currencyCode;
						record.DebtorAddress.LastFirstName = (string)dtParty.Rows[0]["name"];
						record.DebtorAddress.Street = (string)dtParty.Rows[0]["address1"];
						record.DebtorAddress.City = (string)dtParty.Rows[0]["city"];
						record.DebtorAddress.PostalCode = (string)dtParty.Rows[0]["zip"];
						record.DebtorPostalAccount = PrepareAccountNum((string)dtPayMethod.Rows[0]["accountNum"], 9, "0");

						record.Message.Message1 = messageLine.Line1;
						record.Message.Message2 = messageLine.Line2;
						record.Message.Message3 = messageLine.Line3;
						record.Message.Message4 = messageLine.Line4;

						record.OrdererAddress.LastFirstName = dtClient.Rows[0][TzClientFilter.Name].StringTrimValue;
						record.OrdererAddress.PostalCode = dtClient.Rows[0][TzClientFilter.Zip].StringTrimValue;
						record.OrdererAddress.City = dtClient.Rows[0][TzClientFilter.City].StringTrimValue;
						record.OrdererAddress.Street = dtClient.Rows[0][TzClientFilter.Address1].StringTrimValue;
						record.ReferenceNumber = drInvoice["payslipCode"].ToString().Trim();
						alPaymentList.Add(record);
					}
					else
					{
						return new List<TzCommandError> { TzCommandError.errPaymentAPI_PaymethodNotsupported };
					}
					break;
				#endregion

				#region " Pain001- Credit Transfer "

				case TzPaymentOrderType.CreditTransfer:

					// Incremented before the detail is built. Every later return in this branch
					// leaves the caller's counter advanced even though no record is added.
					intSequenceNumber++;

					ICreditorPaymentDetail cdtDetail = new CreditorPaymentDetail();
					// InstrId and EndToEndId come from the same helper and inputs. UETR is a fresh
					// UUID for every record.
					cdtDetail.InstrId = TzPaymentOrderHelper.GetOrderTransactionID(drPaymentOrder, drPaymentOrderDetail, drPaymentOrderTransaction);
					cdtDetail.EndToEndId = TzPaymentOrderHelper.GetOrderTransactionID(drPaymentOrder, drPaymentOrderDetail, drPaymentOrderTransaction);
					cdtDetail.UETR = UuidHelper.GenerateString();
					cdtDetail.Amount = amount;
					cdtDetail.CurrencyCode = currencyCode;
					// Both flags come from the invoice's currency column. They drive the instant
					// check, SEPA service level and bank-address rules.
					bool isEURInvoice = drInvoice["currencyCode"].ToString().Trim().ToUpper() == "EUR";
					bool isCHFInvoice = drInvoice["currencyCode"].ToString().Trim().ToUpper() == "CHF";
					cdtDetail.ChrgBr = pain001Settings.ChargeBearer;

					// Instant payments are allowed only for CHF invoices. The detail built so far
					// is simply discarded.
					if (!isCHFInvoice && isInstant)
					{
						return new List<TzCommandError> { TzCommandError.errPaymentAPI_ParameterError_Instant_Nur_CHF };
					}

					cdtDetail.PurposeType = ItemType.Proprietary;
					// Zero and positive totals are marked CINV and negative totals CREN; for
					// example, -12.50 gives CREN.
					cdtDetail.Purpose = (decimal)drInvoice["totalAmount"] >= 0 ? "CINV" : "CREN";

					TzISOPaymentTypeAttribute isoPaymentTypeAttribute = TzAttributProvider
						.GetAttribute<TzISOPaymentTypeAttribute>(paymentType);

					// The local instrument is set only when the payment type carries a
					// TzISOPaymentTypeAttribute.
					if (isoPaymentTypeAttribute != null)
					{
						cdtDetail.LclInstrm = isoPaymentTypeAttribute.Text;
					}

					cdtDetail.Cdtr.Nm = (string)dtParty.Rows[0]["name"];
					FillPostalAddress(true, cdtDetail.Cdtr.PstlAdr, (string)dtParty.Rows[0]["address1"],
						(string)dtParty.Rows[0]["zip"], (string)dtParty.Rows[0]["city"], (string)dtParty.Rows[0]["countryCode"]);
					string partyBankAccNum = (string)dtPayMethod.Rows[0]["accountNum"];

					// Spaces are removed only when the account passes the IBAN check. Other
					// account formats are kept exactly as stored.
					if (IBANNumber.CheckIBAN(partyBankAccNum) == TzCommandError.NoError)
					{
						partyBankAccNum = partyBankAccNum.Replace(" ", string.Empty);
					}

					switch (paymentType)
					{
						#region " EZAG Alimentenabgabe (TS)"
						// The EZAG payment type rejects instant orders but accepts accounts that
						// are not IBANs. Those accounts go into the account Id instead.
						case TzPaymentType.EZAGAlimenentenabgabe:

							if (isInstant)
							{
								return new List<TzCommandError> { TzCommandError.errPaymentAPI_ParameterError_Echtzeitabzug_EZAG };
							}

							bool isAccountIBAN = FillBankAccount(cdtDetail.CdtrAcct, partyBankAccNum);

							// A non-Swiss bank with a SWIFT code is addressed by BIC, and gets the
							// SEPA level only for an EUR invoice paid to an IBAN. Every other case
							// uses the bank clearing code under CHBCC, including a foreign bank
							// with no SWIFT code. A CH/LI bank also gets its name and address when
							// the invoice is neither CHF nor EUR.
							if (!isCHLiBank && !string.IsNullOrWhiteSpace(dtBank.Rows[0]["swift"].ToString()))
							{
								cdtDetail.Bank.BICFI = dtBank.Rows[0]["swift"].ToString();
								if (isEURInvoice && isAccountIBAN)
								{
									cdtDetail.SvcLvl = "SEPA";
								}
							}
							else
							{
								cdtDetail.Bank.BC = (string)dtBank.Rows[0]["code"];
								cdtDetail.Bank.ClrSysId = "CHBCC";
								if (isCHLiBank && !isCHFInvoice && !isEURInvoice)
								{
									cdtDetail.Bank.Nm = (string)dtBank.Rows[0]["name"];
									FillPostalAddress(true, cdtDetail.Bank.PstlAdr, (string)dtBank.Rows[0]["address"],
										(string)dtBank.Rows[0]["zipCode"], (string)dtBank.Rows[0]["city"],
										(string)dtBank.Rows[0]["countryCode"]);
								}
							}
							break;
						#endregion

						#region EZAG Qrch
						case TzPaymentType.IsrQr:

							// QR payments need an IBAN account. The reference is then checked
							// against the account, payslip code and invoice total before anything
							// else is set.
							if (!FillBankAccount(cdtDetail.CdtrAcct, partyBankAccNum))
							{
								return new List<TzCommandError> { TzCommandError.errEZAG_InvalidBankAccount };
							}

							string paySlipCode = drInvoice["payslipCode"].ToString().ToUpper().Trim();

							// A missing or unreadable totalAmount is treated as 0 for the QR
							// validation.
							decimal invoiceAmount = drInvoice.GetSafeValue("totalAmount", 0M);

							TzCommandError validationErrorCode = QrHelper
								.ValidateQrReference(partyBankAccNum, paySlipCode, invoiceAmount);

							if (validationErrorCode != TzCommandError.NoError)
							{
								return new List<TzCommandError> { validationErrorCode };
							}

							// Structured remittance is added only when there is a payslip code.
							// The specification sets the reference type from the code itself.
							if (!string.IsNullOrEmpty(paySlipCode))
							{
								new DocumentInformation();
								IStandartRemittanceInformation rmtInf = new StandartRemittanceInformation();
								rmtInf.CdtrRefInf = new CreditorReferenceInformation();
								versionSpecSettings.SetCreditorReferenceInformationType(rmtInf.CdtrRefInf, paySlipCode);
								rmtInf.CdtrRefInf.Ref = paySlipCode;
								cdtDetail.RmtInf.Strd.Add(rmtInf);
							}

							// QR payments always use the clearing code under CHBCC and never a BIC
							// or SEPA level.
							cdtDetail.Bank.ClrSysId = "CHBCC";
							cdtDetail.Bank.BC = (string)dtBank.Rows[0]["code"];

							break;
						#endregion

						#region EZAG ZV+
						case TzPaymentType.IsrZv:
							if (!FillBankAccount(cdtDetail.CdtrAcct, partyBankAccNum))
							{
								return new List<TzCommandError> { TzCommandError.errEZAG_InvalidBankAccount };
							}

							// Same bank rules as the EZAG case, except that the SEPA level depends
							// only on EUR, since this branch has already required an IBAN.
							if (!isCHLiBank && !string.IsNullOrWhiteSpace(dtBank.Rows[0]["swift"].ToString()))
							{
								if (isEURInvoice)
								{
									cdtDetail.SvcLvl = "SEPA";
								}

								cdtDetail.Bank.BICFI = dtBank.Rows[0]["swift"].ToString();
							}
							else
							{
								cdtDetail.Bank.ClrSysId = "CHBCC";
								cdtDetail.Bank.BC = (string)dtBank.Rows[0]["code"];
								if (isCHLiBank && !isCHFInvoice && !isEURInvoice)
								{
									cdtDetail.Bank.Nm = (string)dtBank.Rows[0]["name"];
									FillPostalAddress(true, cdtDetail.Bank.PstlAdr, (string)dtBank.Rows[0]["address"],
										(string)dtBank.Rows[0]["zipCode"], (string)dtBank.Rows[0]["city"],
										(string)dtBank.Rows[0]["countryCode"]);
								}
							}
							break;
						#endregion

						default:
							return new List<TzCommandError> { TzCommandError.errPaymentAPI_PaymethodNotsupported };
					}

					// The SEPA level overrides the configured charge bearer with CRED.
					if (cdtDetail.SvcLvl == "SEPA")
					{
						cdtDetail.ChrgBr = ChargeBearerTypeCode.CRED;
					}

					// Free text is used only when no structured reference was added, so QR
					// payments with a reference carry no message line.
					if (cdtDetail.RmtInf.Strd.Count == 0)
					{
						cdtDetail.RmtInf.Ustrd.Add(messageLine.Line1);
					}

					alPaymentList.Add(cdtDetail);
					break;
				#endregion

				#region " Pain008 - Direct Debit"

				case TzPaymentOrderType.DirectDebit:

					// Pain.008 accepts debtor-instrument and in-memory QR pay methods; any other
					// payment type is unsupported.
					if (paymentType == TzPaymentType.DebtorInstrument || paymentType == TzPaymentType.EsrQrInMemory)
					{
						intSequenceNumber++;
						DebtorPaymentDetail record = new DebtorPaymentDetail();
						record.InstrId = TzPaymentOrderHelper.GetOrderTransactionID(drPaymentOrder, drPaymentOrderDetail, drPaymentOrderTransaction);

						// PostFinance QR debits use an RF reference built from the invoice and
						// party numbers as EndToEndId. All other cases reuse the transaction ID.
						if (isPF && paymentType == TzPaymentType.EsrQrInMemory)
						{
							record.EndToEndId = CreditorReference.CreateInvoiceRfReference((int)drInvoice["invoiceNum"], (int)drInvoice["partyNum"], 1);
						}
						else
						{
							record.EndToEndId = TzPaymentOrderHelper.GetOrderTransactionID(drPaymentOrder, drPaymentOrderDetail, drPaymentOrderTransaction);
						}

						record.Amount = amount;
						record.CurrencyCode = currencyCode;

						record.MndtId = dtPayMethod.Rows[0]["mandanteID"].ToString();
						record.DtOfSgntr = (DateTime)dtPayMethod.Rows[0]["dateOfSigning"];

						string invoiceCurrencyCode = drInvoice["currencyCode"].ToString().Trim().ToUpper();
						// CheckDDPayment receives the bank account's IBAN as the creditor IBAN.
						string invoiceCreditorIBAN = dtBankAccount.Rows[0][TzBankAccountFilter.IBAN].StringTrimValue;
						// In-memory QR always maps to the RF order type whatever isPF is.
						// Otherwise PostFinance is chosen when isPF is set, else plain pain.008.
						DDPaymentOrderType ddOrderType = paymentType == TzPaymentType.EsrQrInMemory ?
							DDPaymentOrderType.RFReferenceNumber : (isPF ? DDPaymentOrderType.PostFinance : DDPaymentOrderType.Pain008);

						error = TzPaymentOrderHelper.CheckDDPayment(invoiceCreditorIBAN, invoiceCurrencyCode, ddOrderType);

						if (error != TzCommandError.NoError)
						{
							return new List<TzCommandError> { error };
						}

						record.Dbtr.Nm = (string)dtParty.Rows[0]["name"];
						FillPostalAddress(false, record.Dbtr.PstlAdr, (string)dtParty.Rows[0]["address1"],
							(string)dtParty.Rows[0]["zip"], (string)dtParty.Rows[0]["city"], (string)dtParty.Rows[0]["countryCode"]);

						record.DbtrAgt.BC = dtBank.Rows[0]["code"].ToString();
						record.DbtrAgt.BICFI = dtBank.Rows[0]["swift"].ToString();

						string debtorBankAccNum = (string)dtPayMethod.Rows[0]["accountNum"];
						// IBAN validity is judged on the stored string before spaces are removed.
						// It decides whether the account goes into IBAN or Id, and in-memory QR
						// debits require a valid IBAN.
						IBANNumber IBAN = new IBANNumber(debtorBankAccNum);

						if (IBANNumber.CheckIBAN(debtorBankAccNum) == TzCommandError.NoError)
						{
							debtorBankAccNum = debtorBankAccNum.Replace(" ", string.Empty);
						}

						if (!IBAN.IsCorrect)
						{
							if (paymentType == TzPaymentType.EsrQrInMemory)
							{
								return new List<TzCommandError> { TzCommandError.Pain008_OnlySEPA_Account };
							}

							record.DbtrAcct.Id = debtorBankAccNum;
						}
						else
						{
							record.DbtrAcct.IBAN = debtorBankAccNum;
						}
						// Unlike credit transfers, the first message line is always added as free
						// text, even when a structured reference follows.
						record.RmtInf.Ustrd.Add(messageLine.Line1);
						string paySlipCode = drInvoice["payslipCode"].ToString().Trim();

						// The structured block is entered when a payslip code exists or for
						// PostFinance QR debits. A PostFinance debtor-instrument debit with a
						// payslip gets a referred document without a reference.
						if (!string.IsNullOrWhiteSpace(paySlipCode) || (isPF && paymentType != TzPaymentType.DebtorInstrument))
						{
							if (paySlipCode != string.Empty || (isPF && paymentType == TzPaymentType.EsrQrInMemory ||
								(paymentType == TzPaymentType.DebtorInstrument && !isPF && pain008Settings.DebtorInstrument == DebtorInstrument.LSV)))
							{
								IDocumentInformation rfdDocument = new DocumentInformation();
								IStandartRemittanceInformation rmtInf = new StandartRemittanceInformation();
								rmtInf.RfrdDocInf.Add(rfdDocument);
								record.RmtInf.Strd.Add(rmtInf);

								if (isPF && paymentType == TzPaymentType.EsrQrInMemory)
								{
									// For PostFinance QR debits the payslip must be a valid RF
									// reference, so an empty payslip is rejected here.
									if (!paySlipCode.StartsWith("RF", StringComparison.OrdinalIgnoreCase) ||
										!CreditorReference.ValidateRfReference(paySlipCode))
									{
										return new List<TzCommandError>() { TzCommandError.errIncorectData_PayslipCode_RF_based };
									}
									rfdDocument.Ref = paySlipCode;
								}
								else if (!isPF)
								{
									if (paySlipCode.StartsWith("RF", StringComparison.OrdinalIgnoreCase))
									{
										if (!CreditorReference.ValidateRfReference(paySlipCode))
										{
											return new List<TzCommandError>() { TzCommandError.errIncorectData_PayslipCode_RF_based };
										}

										rfdDocument.Ref = paySlipCode;
									}
									else
									{
										// A payslip that is not an RF code is parsed as an ESR
										// number. Its reference is stored with the proprietary
										// type ESR, and an ESRException is returned as its own
										// command error.
										ESRNumber esrNumber = null;
										try
										{
											esrNumber = new ESRNumber(paySlipCode, false);
											rfdDocument.Ref = esrNumber.ReferenceNum;
											rfdDocument.Prtry = "ESR";

										}
										catch (ESRException exc)
										{
											return new List<TzCommandError> { exc.CommandError };
										}
									}
								}
							}
						}

						alPaymentList.Add(record);
					}
					else
					{
						return new List<TzCommandError> { TzCommandError.errPaymentAPI_PaymethodNotsupported };
					}
					break;
				#endregion
				// Order types not handled above are reported as unsupported pay methods.
				default:
					return new List<TzCommandError> { TzCommandError.errPaymentAPI_PaymethodNotsupported };
			}

			// Reached only after one of the branches has appended its record.
			return new List<TzCommandError> { TzCommandError.NoError };
		}

		/// <summary>
		/// Writes the account to IBAN when the IBAN is valid and returns true. Otherwise it writes
		/// the raw string to Id and returns false, which callers use to reject accounts or to
		/// decide on SEPA.
		/// </summary>
		private static bool FillBankAccount(IAccount account, string bankAccount)
		{
			if (new IBANNumber(bankAccount).IsCorrect)
			{
				account.IBAN = bankAccount;
				return true;
			}

			account.Id = bankAccount;

			return false;
		}

		/// <summary>
		/// When useBldgNb is set and the helper can split the street, street name and building
		/// number are stored separately. Otherwise the whole street line goes into StrtNm. Credit
		/// transfers pass true, and direct-debit debtors pass false.
		/// </summary>
		private static void FillPostalAddress(bool useBldgNb, IPostalAddress postalAddress, string street, string zip, string city,
			string country)
		{
			postalAddress.Ctry = country;
			postalAddress.PstCd = zip;
			postalAddress.TwnNm = city;
			string strtNm, bldgNb;

			if (useBldgNb && AddressHelper.GetStreetNameAndNumber(street, out strtNm, out bldgNb))
			{
				postalAddress.StrtNm = strtNm;
				postalAddress.BldgNb = bldgNb;
				return;
			}

			postalAddress.StrtNm = street;
		}

		/// <summary>
		/// Copies row zero of the party table. The direct casts need non-null columns, since
		/// casting DBNull to string throws.
		/// </summary>
		private static void FillEZAGPartyAddress(EZAG.Address address, DataTable dtParty)
		{
			address.Name = (string)dtParty.Rows[0]["name"];
			address.Street = (string)dtParty.Rows[0]["address1"];
			address.PostalCode = (string)dtParty.Rows[0]["zip"];
			address.City = (string)dtParty.Rows[0]["city"];
		}

		/// <summary>
		/// Same as the party filler, but reads the bank table's address and zipCode column names.
		/// </summary>
		private static void FillEZAGBankAddress(EZAG.Address address, DataTable dtBank)
		{
			address.Name = (string)dtBank.Rows[0]["name"];
			address.Street = (string)dtBank.Rows[0]["address"];
			address.PostalCode = (string)dtBank.Rows[0]["zipCode"];
			address.City = (string)dtBank.Rows[0]["city"];
		}

		/// <summary>
		/// Uses the client table's typed trimmed values, so surrounding spaces are removed, unlike
		/// the party and bank fillers.
		/// </summary>
		private static void FillEZAGIssuerAddress(EZAG.Address address, TzDataTable dtClient)
		{
			address.Name = dtClient.Rows[0][TzClientFilter.Name].StringTrimValue;
			address.Street = dtClient.Rows[0][TzClientFilter.Address1].StringTrimValue;
			address.PostalCode = dtClient.Rows[0][TzClientFilter.Zip].StringTrimValue;
			address.City = dtClient.Rows[0][TzClientFilter.City].StringTrimValue;
		}
		#endregion
		#endregion
	}
}
