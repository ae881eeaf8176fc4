/*
 * Exposes work lists, their elements and the values chosen for elements as observables over
 * DataManager, logging most calls to the console. Work lists and elements are stored flat: each
 * element points to its work list and, optionally, to a parent element, and loads sort elements by
 * Position. SaveChangeValuesElementWorkList reconciles a dictionary of element ids and values
 * against the stored values. CreateWorkListJSON rebuilds the nested JSON form by reading the
 * header, then attaching top-level elements, then their direct children. Deleting a work list goes
 * through its elements before deleting the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scout.Core.Database;
using Newtonsoft.Json;
using System.Reactive.Linq;

namespace Scout.Logic.WorkList
{
    public class WorkListManager {

        /// <summary>
        /// Newest work list first, by CreatedDate.
        /// </summary>
        public IObservable<List<WorkListEntity>> LoadAllWorkList() {
            Console.WriteLine("Retrieving all workLists");
            return DataManager.LoadWorkLists().Select(workLists => workLists.OrderByDescending(w => w.CreatedDate).ToList());
        }

        /// <summary>
        /// Stores only the header fields; the JSON's element list is not written here. Emits the id
        /// taken from the JSON once the insert reports back.
        /// </summary>
        public IObservable<string> CreateWorkList(WorkListJSON workListJSON) {
            Console.WriteLine("Creating workList with id " + workListJSON.Id);
            return DataManager.CreateWorkList(new WorkListEntity {
                Id = workListJSON.Id,
                Name = workListJSON.Name,
                Author = workListJSON.Author,
                CreatedDate = workListJSON.CreatedDate,
                Description = workListJSON.Description
            })
            .Select(_ => workListJSON.Id);
        }

        public IObservable<WorkListEntity> LoadWorkList(string workListEntityId) {
            Console.WriteLine("Loading workList with id " + workListEntityId);
            return DataManager.LoadWorkList(workListEntityId);
        }

        /// <summary>
        /// DeleteElementWorkList is called for each element of the list. ToList holds back until
        /// the element stream ends, so the header delete comes last, and with no elements it still
        /// proceeds to the header.
        /// </summary>
        public IObservable<int> DeleteWorkList(string workListId) {
            Console.WriteLine("Deleting workList with id " + workListId + " and related elements");
            return DataManager.LoadAllElementsWorkList(workListId)
              .SelectMany(elements => elements) // Split elements
              .Select(element => DataManager.DeleteElementWorkList(element.Id))
              .ToList() // Regroup DeleteElementWorkList calls
              .SelectMany(_ => DataManager.DeleteWorkList(workListId)); // Delete workList
        }

        /// <summary>
        /// Pass null as idElementParent for a top-level element; CreateWorkListJSON treats a null
        /// IdParent as the mark of a root.
        /// </summary>
        public IObservable<string> CreateElementWorkList(string idWorkList, string idElement, string idElementParent, string label, TypeElementWorkList type, Boolean hasChildren, int position)
        {
            Console.WriteLine("Creating elementWorkList with id " + idElement);
            return DataManager.CreateElementWorkList(new ElementWorkListEntity
            {
                IdWorkList = idWorkList,
                Id = idElement,
                IdParent = idElementParent,
                Label = label,
                Type = type,
                HasChildren = hasChildren,
                Position = position
            })
            .Select(_ => idElement);
        }

        public IObservable<IList<ElementWorkListEntity>> LoadAllElementsWorkList(string workListId)
        {
            Console.WriteLine("Loading all items for workList with id " + workListId);
            return DataManager.LoadAllElementsWorkList(workListId).Select(elementWorkLists => elementWorkLists.OrderBy(w => w.Position).ToList());
        }

        /// <summary>
        /// Same ordering as LoadAllElementsWorkList, but limited to the elements DataManager
        /// returns for one parent.
        /// </summary>
        public IObservable<IList<ElementWorkListEntity>> LoadElementsWorkList(string workListId, string idParent)
        {
            Console.WriteLine("Loading all items for workList with id " + workListId);
            return DataManager.LoadElementsWorkList(workListId, idParent).Select(elementWorkLists => elementWorkLists.OrderBy(w => w.Position).ToList());
        }

        public IObservable<IList<ValueElementWorkListEntity>> LoadAllValueElementsWorkList()
        {
            return DataManager.LoadAllValueElementsWorkList();
        }

        /// <summary>
        /// Values filtered by DataManager for the given parent element, in the order it returns
        /// them.
        /// </summary>
        public IObservable<IList<ValueElementWorkListEntity>> LoadValuesElementsWorkList(string idElementParent)
        {
            return DataManager.LoadValuesElementsWorkList(idElementParent);
        }

        public IObservable<string> CreateValueElementWorkList(string idElement, string idElementParent, string valeur)
        {
            Console.WriteLine("Creating valueElementWorkList with id " + idElement);
            return DataManager.CreateValueElementWorkList(new ValueElementWorkListEntity
            {
                IdElement = idElement,
                IdElementParent = idElementParent,
                Value = valeur
            })
            .Select(_ => idElement);
        }

        /// <summary>
        /// Reconciles the dictionary, keyed by element id, against the stored values for the
        /// parent. A stored key whose new value is "True" is updated, and any other value deletes
        /// it. A key that is not stored is inserted unless its value is "False". For example, with
        /// a and b stored and the dictionary {a: True, b: False, c: True, d: False}, a is updated,
        /// b deleted, c created and d left alone, and 4 is emitted.
        /// </summary>
        public IObservable<int> SaveChangeValuesElementWorkList(string idElementParent, Dictionary<string, string> dico_idElement_NewValue)
        {
            // Captured by the lambda below and read only after ToList, once the loop has run; it
            // counts every dictionary entry, including entries that cause no write.
            int nombreModifs = 0;
            return LoadValuesElementsWorkList(idElementParent) // We retrieve all values existing from database
              .SelectMany(valuesElement => {
                  foreach (KeyValuePair<string, string> element in dico_idElement_NewValue) // We go through all values visible on the view
                  {
                      nombreModifs++;
                      Boolean existValueInDb = false; // We define if the value is already existing in database
                      // Linear scan by IdElement, so each entry costs one pass over the stored
                      // values.
                      for (int i = 0; i < valuesElement.Count; i++) // We check if the value exists in database
                      {
                          if (valuesElement[i].IdElement == element.Key) // The value exists in database
                          {
                              existValueInDb = true;
                              break;
                          }
                      }
                      if (existValueInDb) { // The value already exists in database
                          if(element.Value == true.ToString()) // The value has to be updated
                          {
                              // Each write is started by its own Subscribe and is not part of the
                              // returned stream, so the emitted count does not wait for these
                              // writes.
                              UpdateValueElementWorkList(element.Key, idElementParent, element.Value)
                              .Subscribe(_ => { });
                          }
                          else
                          {
                              DeleteValueElementWorkList(element.Key) // The value has to be deleted
                              .Subscribe(_ => { });
                          }
                      }
                      else if (element.Value != false.ToString()) // The value doesn't exist in database and has to be inserted in database
                      {
                          CreateValueElementWorkList(element.Key, idElementParent, element.Value)
                          .Subscribe(_ => { });
                      }
                      // If the value doesn't exist in database and the value is false we don't do anything
                  }
                  // SelectMany flattens the list item by item and ToList regathers it; the items
                  // themselves are then discarded.
                  return valuesElement;
              })
              .ToList() // Regroup results
              .SelectMany(_ => Observable.Return(nombreModifs)); // We return the number of values having been treated
        }

        /// <summary>
        /// Writes a whole row, so the parent link is set to the given idElementParent along with
        /// the value.
        /// </summary>
        public IObservable<int> UpdateValueElementWorkList(string idElement, string idElementParent, string newValue) {
            return DataManager.UpdateValueElementWorkList(new ValueElementWorkListEntity {
                IdElement = idElement,
                IdElementParent = idElementParent,
                Value = newValue
            });
        }
        
        public IObservable<int> DeleteValueElementWorkList(string idElement)
        {
            return DataManager.DeleteValueElementWorkList(idElement);
        }

        public IObservable<int> DeleteAllValueElementWorkList()
        {
            return DataManager.DeleteAllValueElementWorkList();
        }

        public IObservable<int> GetNumberOfValueElementWorkList()
        {
            return DataManager.GetNumberOfValueElementWorkList();
        }

        /// <summary>
        /// Builds the nested form in two passes over the position-sorted elements. The first pass
        /// adds every element with a null IdParent to the header's list. ToList makes all roots
        /// present before the second pass attaches each remaining element under its matching root.
        /// An element whose parent is itself a child matches no root and is left out.
        /// </summary>
        public IObservable<WorkListJSON> CreateWorkListJSON(String workListEntityId) {
            // Shared by the stages below and set when the header loads. If no work list is found,
            // the Where drops it, both ToList stages emit empty lists, and null is emitted at the
            // end.
            WorkListJSON workListJSON = null;
            return LoadWorkList(workListEntityId)
                .Where(workListEntity => workListEntity != null)
                .Select(workListEntity => {
                    workListJSON = new WorkListJSON {
                        Id = workListEntity.Id,
                        Author = workListEntity.Author,
                        Name = workListEntity.Name,
                        CreatedDate = workListEntity.CreatedDate,
                        Description = workListEntity.Description
                    };
                    return workListEntity;
                })
                .SelectMany(workListEntity => LoadAllElementsWorkList(workListEntity.Id))
                .Where(elementsWorkList => elementsWorkList != null)
                .SelectMany(elementsWorkList => elementsWorkList)
                .Select(elementWorkList => {
                    if(elementWorkList.IdParent == null) {
                        ElementWorkListJSON elementWorkListJSON = new ElementWorkListJSON {
                            IdElement = elementWorkList.Id,
                            Label = elementWorkList.Label,
                            Type = elementWorkList.Type,
                            Position = elementWorkList.Position
                        };
                        workListJSON.ListeElementWorkList.Add(elementWorkListJSON);
                    }
                    return elementWorkList;
                })
                .ToList()
                .SelectMany(elementsWorkList => elementsWorkList)
                .Where(elementWorkList => elementWorkList.IdParent != null)
                .Select(elementWorkList => {
                    // Children arrive in sorted order, so each parent's ListeSousElements ends up
                    // ordered by Position.
                    foreach(ElementWorkListJSON elementJSON in workListJSON.ListeElementWorkList)
                    {
                        if (elementJSON.IdElement == elementWorkList.IdParent)
                        {
                            elementJSON.ListeSousElements.Add(new ElementWorkListJSON
                            {
                                IdElement = elementWorkList.Id,
                                Label = elementWorkList.Label,
                                Type = elementWorkList.Type,
                                Position = elementWorkList.Position
                            });
                        }
                    }
                    return elementWorkList;
                })
                .ToList()
                .SelectMany(_ => Observable.Return(workListJSON));
        }
    }
}
