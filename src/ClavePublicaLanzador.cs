namespace Almerio.Lanzador
{
    /// <summary>Clave pública con la que se comprueban las firmas de los
    /// manifiestos: el módulo y el exponente, en base64. El lanzador la trae
    /// dentro.
    /// <para>Se puede cambiar con <c>Clave=</c> en <c>lanzador.ini</c> o con
    /// <c>--clave=</c>, que apuntan a un archivo. Un archivo que no existe deja
    /// la clave de serie intacta.</para></summary>
    internal static class ClavePublicaLanzador
    {
        /// <summary>
        /// Module of the built-in key. Signed manifests verify only against the matching private
        /// key, so replacing this without the matching Exponente, or without re-signing the
        /// manifests, makes every check fail.
        /// </summary>
        public const string Modulo =
            "oAyeUDuaW26Qcw7kzPtx5rcgi99RXdyhFGsGipFjTBSCoja9P5uEcqEdWkJUxbIy" +
            "4KrqFTozFQI6ceXuf/zhi6GXa678a+tPMBTzksLHrHz9hVByiyo/zUZjBVbmE1vz" +
            "xKYsAdMLBeT6ozrFta4wu+dx8Koqjcczy2pfg7NjbjUOp+ISli93bW/tVPP19L04" +
            "X10tv3RMyxEsPv+cAAFnIjDfUYhXADTWCNY39u8FfxJPsjwFoqQEyM5dJNc8BzKk" +
            "17TVZNun0H5d/dmwdezq1IsmdgZetNE88xvFnYaJOO9YM6AvcOOxfNMQjR9229Jb" +
            "Ba9UrAkEFio1/+4rTMigjlln8mK98gk+TM/LnIz8iGo2/58u32IizaY4Od2o1pQN" +
            "2IinkZUcSRErUkX3KrF0XKyytbjM2VfuJLmAXHzNMA9/aplS9VfnjiPvNfQ7HOw8" +
            "VUCivePtjuxOQFaDR8otfeilGVzwjUrLGh/pTFDFoXvGk+eAmGL6T/0j1gqqm1aJ";

        /// <summary>
        /// Paired with Modulo in Xml. The two must come from the same key pair.
        /// </summary>
        public const string Exponente = "AQAB";

        /// <summary>En el formato de <c>RSA.ToXmlString</c>, que es el que
        /// come <c>RSACryptoServiceProvider</c>.</summary>
        public static string Xml => $"<RSAKeyValue><Modulus>{Modulo}</Modulus><Exponent>{Exponente}</Exponent></RSAKeyValue>";
    }
}
