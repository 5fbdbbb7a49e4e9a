/*
 * Builds SOAP replies from the Envelope format string and checks how SissResponseBianche takes the
 * generated number, the message text and the prescription type from them.
 */
using Utility;
using Xunit;

namespace Tests
{
    public class SissResponseTests
    {
        /// <summary>
        /// {0} adds namespace declarations to the response element and {1} adds the warning and
        /// error nodes; esito is KO in every reply.
        /// </summary>
        const string Envelope = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
            + "<mes:BiancheResponse xmlns:mes=\"http://siss.regione.lombardia.it/Bianche/messages\" xmlns:siss=\"urn:example:siss\" {0}>"
            + "<mes:esito>KO</mes:esito><mes:nrbeGenerato>0301A4000000001</mes:nrbeGenerato>{1}</mes:BiancheResponse></soapenv:Body></soapenv:Envelope>";

        [Fact]
        public void WarningsAndErrorsKeepEachItsOwnFields()
        {
            string reply = string.Format(Envelope, "",
                "<siss:warnings><siss:warning><siss:descWarning>Dose alta</siss:descWarning><siss:nomeCampo>posologia</siss:nomeCampo></siss:warning>"
                + "<siss:warning><siss:descWarning>Esenzione scaduta</siss:descWarning></siss:warning></siss:warnings>"
                + "<siss:errors><siss:errorList><siss:error><siss:codiceEccezione>E01</siss:codiceEccezione><siss:descEccezione>CF errato</siss:descEccezione></siss:error>"
                + "<siss:error><siss:codiceEccezione>E02</siss:codiceEccezione><siss:descEccezione>Medico sospeso</siss:descEccezione></siss:error></siss:errorList></siss:errors>");

            var response = new SissResponseBianche(reply, "Bianche");

            Assert.Equal("0301A4000000001", response.nrbe);
            // Each warning gives descWarning, followed by " del campo ", nomeCampo and a colon
            // when that field is present. Each error gives "Codice ", its code, " - " and its
            // description. All lines are joined with \n.
            Assert.Equal("Dose alta del campo posologia:\nEsenzione scaduta\nCodice E01 - CF errato\nCodice E02 - Medico sospeso", response.GetMessage);
            Assert.Equal(sissPrescriptionType.Errore, response.PrescriptionType());
        }

        [Fact]
        public void MsgErrorsOfAReplyWithAnEmptyErrorsNodeGiveTheMessage()
        {
            string reply = string.Format(Envelope, "xmlns:msg=\"urn:example:msg\"",
                "<siss:errors/><msg:Errors><siss:codConnAppli>C12</siss:codConnAppli><siss:desRetCod>Servizio non disponibile</siss:desRetCod></msg:Errors>");

            var response = new SissResponseBianche(reply, "Bianche");

            // With siss:errors empty, the message comes from msg:Errors as desRetCod, " - ",
            // codConnAppli.
            Assert.Equal("Servizio non disponibile - C12", response.GetMessage);
            Assert.Equal(sissPrescriptionType.Errore, response.PrescriptionType());
        }
    }
}
