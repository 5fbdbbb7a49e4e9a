namespace MilleMessage
{
    /// <summary>
    /// The messages that the dialog can show. Multi-page flows are routed by the name's prefix, and
    /// their pages stand in page order.
    /// </summary>
    public enum MilleMessageType
    {
        DEMO_APRI_SITO_MILLEWIN,
        DEMO_LOREM_IPSUM,
        MILLE_REPORTER_BTN_INFO,
        MILLE_IMPORTER_NEW_ICON,
        MILLEBOOK_AUTHORIZE_COLLABS_TO_MSG,
        CERTIFICATE_SELECTION,
        AOSTA_NUOVI_SERVIZI_ANAGRAFICI,
        PROMO_WIZARD_NEW_USER,
        MILLEUPDATER_FORCED_UPD_WITH_CHOICE,
        MILLEUPDATER_FORCED_UPD_WITHOUT_CHOICE,
        MULTI_INFO_CERTIFICATE_SELECTION___1,
        MULTI_INFO_CERTIFICATE_SELECTION___2,
        MULTI_INFO_CERTIFICATE_SELECTION___3,
        MULTI_INFO_DEMO___1,
        MULTI_INFO_DEMO___2,
        MULTI_INFO_DEMO___3,
        WIZARD_NEW_USER___TIPO_UTENTE,
        WIZARD_NEW_USER___DATI_IDENTIFICATIVI,
        WIZARD_NEW_USER___DATI_ANAGRAFICI,
        WIZARD_NEW_USER___DATI_PERSONALI,
        WIZARD_NEW_USER___RECAPITI,
        WIZARD_NEW_USER___ASSOCIATI,
        WIZARD_NEW_USER___ADDON_ATTIVI,
        WIZARD_NEW_USER___CREDENZIALI_MILLEWIN,
        WIZARD_NEW_USER___FINE,
    }

    internal enum IconType
    {
        TIP,
        INFO,
        WIZARD,
    }

    /// <summary>
    /// Actions run at once, written "NAME=value§value".
    /// </summary>
    internal enum MessageAction
    {
        OPEN_URL,
        OPEN_MW_FORM,
        SET_POST_ACTION,
        EXEC_DB_QUERY,
    }

    /// <summary>
    /// Actions that the wizard enqueues for the host, keyed "NAME -> option".
    /// </summary>
    internal enum WizardAction
    {
        CREA_UTENTE_MILLEWIN,
        SET_ATTRIBUTO_UTENTE,
        SET_OPZIONE_DI_UTENTE,
        ASSOCIA_UTENTE_TITOLARE,
        ASSOCIA_UTENTE_SOSTITUTO,
        ASSOCIA_UTENTE_COLLABORATORE,
        SALVA_CREDENZIALI,
        REMEMBER_CHOICE,
    }

    /// <summary>
    /// Checks that a wizard field must pass before the next page; a field carries them in its Tag as
    /// "REQUIREMENT: field name".
    /// </summary>
    internal enum WizardFieldRequirement
    {
        REQUIRED_FIELD,
        VERIFY_FISCAL_CODE_SINTAX,
        VERIFY_DUPLICATE_FISCAL_CODE_IN_DB,
        VERIFY_DUPLICATE_USERNAME_MW_IN_DB,
        VERIFY_USER_ON_ASSO,
        VERIFY_MW_ACTIVATION_CODE,
        VERIFY_LENGHT_2,
        VERIFY_LENGHT_3,
        VERIFY_LENGHT_5,
        VERIFY_LENGHT_7,
        VERIFY_LENGHT_8,
        VERIFY_LENGHT_GREATER_THAN_3,
        IS_NUMERIC,
        IS_NOT_NUMERIC,
        CONFIRM_PASSWORD,
        CONFIRM_PIN,
        VERIFY_ISTAT_CODE,
        VERIFY_PHONE_NUMBER,
        VERIFY_MOBILE_NUMBER,
        VERIFY_EMAIL_ADDRESS,
        VERIFY_PEC_ADDRESS,
        VERIFY_NOT_WHITE_SPACES,
    }
}
