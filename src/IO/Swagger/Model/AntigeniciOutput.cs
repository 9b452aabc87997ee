using System;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using SwaggerDateConverter = IO.Swagger.Client.SwaggerDateConverter;

namespace IO.Swagger.Model
{
    /// <summary>
    /// Reply from the service, carrying a single message string. It has no status or code field, so
    /// callers get only the text.
    /// </summary>
    [DataContract]
        public class AntigeniciOutput : IEquatable<AntigeniciOutput>, IValidatableObject
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="AntigeniciOutput" /> class.
        /// </summary>
        /// <param name="message">message.</param>
        public AntigeniciOutput(string message = default(string))
        {
            // A null message is allowed and is the default. With EmitDefaultValue=false it is then
            // left out of the JSON instead of being written as null.
            this.Message = message;
        }
        
        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name="message", EmitDefaultValue=false)]
        public string Message { get; set; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
            // Prints the message after its label. A null message shows as an empty value.
            StringBuilder sb = new StringBuilder();
            sb.Append("class AntigeniciOutput {\n");
            sb.Append("  Message: ").Append(Message).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }
  
        /// <summary>
        /// Returns the JSON string presentation of the object
        /// </summary>
        /// <returns>JSON string presentation of the object</returns>
        public virtual string ToJson()
        {
            // Uses the same DataMember names as the wire format, so a null message is omitted from
            // the output.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Returns true if objects are equal
        /// </summary>
        /// <param name="input">Object to be compared</param>
        /// <returns>Boolean</returns>
        public override bool Equals(object input)
        {
            // A non-AntigeniciOutput argument, or null, casts to null and compares unequal.
            return this.Equals(input as AntigeniciOutput);
        }

        /// <summary>
        /// Returns true if AntigeniciOutput instances are equal
        /// </summary>
        /// <param name="input">Instance of AntigeniciOutput to be compared</param>
        /// <returns>Boolean</returns>
        public bool Equals(AntigeniciOutput input)
        {
            // A null argument is never equal.
            if (input == null)
                return false;

            // Equal when both messages are null or the strings match ordinally, which is
            // case-sensitive.
            return 
                (
                    this.Message == input.Message ||
                    (this.Message != null &&
                    this.Message.Equals(input.Message))
                );
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            // Unchecked keeps the multiply from throwing if the build enables overflow checking.
            unchecked // Overflow is fine, just wrap
            {
                // A null message leaves the hash at 41. Otherwise the hash is 41 * 59 +
                // messageHash, for example 2419 + messageHash.
                int hashCode = 41;
                if (this.Message != null)
                    hashCode = hashCode * 59 + this.Message.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// To validate all properties of the instance
        /// </summary>
        /// <param name="validationContext">Validation context</param>
        /// <returns>Validation Result</returns>
        IEnumerable<System.ComponentModel.DataAnnotations.ValidationResult> IValidatableObject.Validate(ValidationContext validationContext)
        {
            // Yields no results, so validation of a reply always passes.
            yield break;
        }
    }
}
